/*
 * Declares the Windows CryptoAPI surface that the CryptoPro code calls through P/Invoke: wincrypt
 * constants, sequential struct layouts that must match the native ones field for field, imports
 * from advapi32 and crypt32, and a few marshalling helpers. Imports marked SetLastError pair with
 * Win32Check, which turns a false result into a Win32Exception carrying the native error code.
 * StructToPtr and ArrayToPtr give native calls unmanaged copies that the caller must free with
 * FreeHGlobal. The FILETIME helpers convert between DateTime and the two 32-bit halves CryptoAPI
 * uses.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace Commons.Crypto.MSCryptoAPI {
	/// <summary>
	/// Обращения к Windows CryptoAPI (crypt32.dll, advapi32.dll): функции, структуры и константы wincrypt.h,
	/// которыми пользуется CryptoProUtils
	/// </summary>
	public static class MSCrypto {
		private const string Crypt32 = "crypt32.dll";
		private const string Advapi32 = "advapi32.dll";

		#region Константы
		public const int X509_ASN_ENCODING = 0x00000001;
		public const int PKCS_7_ASN_ENCODING = 0x00010000;
		/// <summary>
		/// Both encoding flags together: 0x00010000 | 0x00000001 = 0x00010001, the value CryptoAPI
		/// expects when a call handles both messages and certificates.
		/// </summary>
		public const int MY_ENCODING_TYPE = PKCS_7_ASN_ENCODING | X509_ASN_ENCODING;

		public const int AT_KEYEXCHANGE = 1;
		/// <summary>
		/// Flag for CryptAcquireContext that opens a context without a key container, which is
		/// enough for hashing and public-key work.
		/// </summary>
		public const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
		public const uint CRYPT_EXPORTABLE = 0x00000001;
		public const uint KP_IV = 1;
		public const int SIMPLEBLOB = 0x1;
		public const int PUBLICKEYBLOB = 0x6;

		public const uint CMSG_SIGNED = 2;
		public const uint CMSG_SIGNER_AUTH_ATTR_PARAM = 9;

		/// <summary>
		/// Last error CryptEnumProviders reports once the index passes the last provider, so an
		/// enumeration loop stops on it instead of treating it as a failure.
		/// </summary>
		public const int ERROR_NO_MORE_ITEMS = 259;
		/// <summary>
		/// CryptoAPI's error code for a signer that carries no authenticated attributes, which lets
		/// a missing attribute be told apart from a real failure.
		/// </summary>
		public const uint CRYPT_E_ATTRIBUTES_MISSING = 0x8009100F;

		public const string szOID_RSA_signingTime = "1.2.840.113549.1.9.5";

		/// <summary>
		/// The GOST OIDs repeat the CryptoProAPI values, so callers of MSCrypto can use them
		/// without naming that class.
		/// </summary>
		public const string szOID_CP_GOST_R3411 = CryptoProAPI.szOID_CP_GOST_R3411;
		public const string szOID_CP_GOST_R3411_12_256 = CryptoProAPI.szOID_CP_GOST_R3411_12_256;
		public const string szOID_CP_GOST_R3411_12_512 = CryptoProAPI.szOID_CP_GOST_R3411_12_512;
		public const string szOID_CP_GOST_R3410EL = CryptoProAPI.szOID_CP_GOST_R3410EL;
		public const string szOID_CP_GOST_R3410_12_256 = CryptoProAPI.szOID_CP_GOST_R3410_12_256;
		public const string szOID_CP_GOST_R3410_12_512 = CryptoProAPI.szOID_CP_GOST_R3410_12_512;
		public const string szOID_CP_GOST_R3411_12_256_R3410 = CryptoProAPI.szOID_CP_GOST_R3411_12_256_R3410;
		public const string szOID_CP_GOST_R3411_12_512_R3410 = CryptoProAPI.szOID_CP_GOST_R3411_12_512_R3410;
		#endregion

		#region Структуры
		/// <summary>
		/// All structs use sequential layout with IntPtr for native pointers, so their sizes follow
		/// the process bitness. Adding, removing or reordering a field breaks every native call
		/// that receives the struct.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPTOAPI_BLOB {
			/// <summary>
			/// Byte count and pointer to the bytes; the memory behind pbData belongs to whoever
			/// filled the blob, not to the struct.
			/// </summary>
			public int cbData;
			public IntPtr pbData;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_ATTR_BLOB {
			public int cbData;
			public IntPtr pbData;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_BIT_BLOB {
			public int cbData;
			public IntPtr pbData;
			public int cUnusedBits;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct CRYPT_ALGORITHM_IDENTIFIER {
			/// <summary>
			/// The OID is marshalled as an ANSI C string, which the marshaller allocates when the
			/// struct is copied to native memory.
			/// </summary>
			[MarshalAs(UnmanagedType.LPStr)]
			public string pszObjId;
			public CRYPTOAPI_BLOB Parameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CERT_PUBLIC_KEY_INFO {
			public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
			public CRYPT_BIT_BLOB PublicKey;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CERT_CONTEXT {
			public int dwCertEncodingType;
			public IntPtr pbCertEncoded;
			public int cbCertEncoded;
			/// <summary>
			/// pCertInfo points to the decoded certificate fields and hCertStore to the store that
			/// owns the context; both stay valid only while the context is not freed.
			/// </summary>
			public IntPtr pCertInfo;
			public IntPtr hCertStore;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CERT_ISSUER_SERIAL_NUMBER {
			public CRYPTOAPI_BLOB Issuer;
			public CRYPTOAPI_BLOB SerialNumber;
		}

		/// <summary>
		/// Объединение IssuerSerialNumber / KeyId / HashId представлено наибольшим из вариантов
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CERT_ID {
			/// <summary>
			/// dwIdChoice selects which union member is valid. Declaring the issuer-and-serial
			/// variant keeps the struct as large as the native union, so the fields after SignerId
			/// in CMSG_SIGNER_ENCODE_INFO line up.
			/// </summary>
			public int dwIdChoice;
			public CERT_ISSUER_SERIAL_NUMBER IssuerSerialNumber;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct CRYPT_ATTRIBUTE {
			[MarshalAs(UnmanagedType.LPStr)]
			public string pszObjId;
			public int cValue;
			public IntPtr rgValue;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_ATTRIBUTES {
			public int cAttr;
			public IntPtr rgAttr;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_SIGN_MESSAGE_PARA {
			/// <summary>
			/// cbSize must hold Marshal.SizeOf of this struct; CryptoAPI uses it to tell which
			/// trailing fields, such as dwInnerContentType, are present.
			/// </summary>
			public int cbSize;
			public int dwMsgEncodingType;
			public IntPtr pSigningCert;
			public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
			public IntPtr pvHashAuxInfo;
			public int cMsgCert;
			public IntPtr rgpMsgCert;
			public int cMsgCrl;
			public IntPtr rgpMsgCrl;
			/// <summary>
			/// cAuthAttr counts the CRYPT_ATTRIBUTE entries at rgAuthAttr, which must stay
			/// allocated until the signing call returns.
			/// </summary>
			public int cAuthAttr;
			public IntPtr rgAuthAttr;
			public int cUnauthAttr;
			public IntPtr rgUnauthAttr;
			public int dwFlags;
			public int dwInnerContentType;
		}

		/// <summary>
		/// С полями CMS (CMSG_SIGNER_ENCODE_INFO_HAS_CMS_FIELDS)
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct CMSG_SIGNER_ENCODE_INFO {
			/// <summary>
			/// Setting cbSize to the size of this full struct is what tells CryptoAPI that SignerId
			/// and the fields after it are filled in.
			/// </summary>
			public int cbSize;
			public IntPtr pCertInfo;
			public IntPtr hCryptProv;
			public int dwKeySpec;
			public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
			public IntPtr pvHashAuxInfo;
			public int cAuthAttr;
			public IntPtr rgAuthAttr;
			public int cUnauthAttr;
			public IntPtr rgUnauthAttr;
			public CERT_ID SignerId;
			public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
			public IntPtr pvHashEncryptionAuxInfo;
		}

		[StructLayout(LayoutKind.Sequential)]
		public struct CMSG_SIGNED_ENCODE_INFO {
			public int cbSize;
			public int cSigners;
			public IntPtr rgSigners;
			public int cCertEncoded;
			public IntPtr rgCertEncoded;
			public int cCrlEncoded;
			public IntPtr rgCrlEncoded;
		}

		/// <summary>
		/// PFN_CRYPT_GET_SIGNER_CERTIFICATE: возвращает контекст сертификата подписанта
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Winapi)]
		public delegate IntPtr GetSignerCertificateCallback(IntPtr pvGetArg, int dwCertEncodingType, IntPtr pSignerId, IntPtr hMsgCertStore);

		[StructLayout(LayoutKind.Sequential)]
		public struct CRYPT_VERIFY_MESSAGE_PARA {
			public int cbSize;
			public int dwMsgAndCertEncodingType;
			public IntPtr hCryptProv;
			/// <summary>
			/// The delegate is marshalled to a native function pointer. It must stay reachable
			/// until the verify call returns, or the garbage collector may free the thunk that the
			/// native code calls back through.
			/// </summary>
			public GetSignerCertificateCallback pfnGetSignerCertificate;
			public IntPtr pvGetArg;
		}
		#endregion

		#region advapi32.dll
		/// <summary>
		/// The ANSI entry point is bound explicitly, so container and provider names are passed as
		/// single-byte strings.
		/// </summary>
		[DllImport(Advapi32, EntryPoint = "CryptAcquireContextA", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern bool CryptAcquireContext(ref IntPtr phProv, string pszContainer, string pszProvider, int dwProvType, uint dwFlags);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

		/// <summary>
		/// pcbProvName is a byte count in both directions: the StringBuilder must have that
		/// capacity, and on return the count holds the needed size including the terminator.
		/// </summary>
		[DllImport(Advapi32, EntryPoint = "CryptEnumProvidersA", CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern bool CryptEnumProviders(uint dwIndex, IntPtr pdwReserved, uint dwFlags, ref uint pdwProvType, StringBuilder pszProvName, ref uint pcbProvName);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptCreateHash(IntPtr hProv, int Algid, IntPtr hKey, uint dwFlags, ref IntPtr phHash);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, int dwDataLen, uint dwFlags);

		/// <summary>
		/// pdwDataLen carries the buffer size in and the written length out. A null pbData asks
		/// only for the length, which is how a caller sizes the hash buffer.
		/// </summary>
		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptGetHashParam(IntPtr hHash, int dwParam, byte[] pbData, ref int pdwDataLen, uint dwFlags);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptDestroyHash(IntPtr hHash);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptGenKey(IntPtr hProv, int Algid, uint dwFlags, ref IntPtr phKey);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptSetKeyParam(IntPtr hKey, uint dwParam, byte[] pbData, uint dwFlags);

		/// <summary>
		/// pbData points to unmanaged memory that must hold dwBufLen bytes. pdwDataLen goes in as
		/// the plaintext length and comes out as the ciphertext length, which may be larger when
		/// Final is set.
		/// </summary>
		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptEncrypt(IntPtr hKey, IntPtr hHash, int Final, uint dwFlags, IntPtr pbData, ref uint pdwDataLen, uint dwBufLen);

		/// <summary>
		/// Decrypts in place at pbData; pdwDataLen goes in as the ciphertext length and comes out
		/// as the plaintext length.
		/// </summary>
		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, int Final, uint dwFlags, IntPtr pbData, ref uint pdwDataLen);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptGetUserKey(IntPtr hProv, int dwKeySpec, ref IntPtr phUserKey);

		/// <summary>
		/// Uses the same sizing convention as CryptGetHashParam: call first with a null pbData to
		/// get the length, then again with a buffer of that size.
		/// </summary>
		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptExportKey(IntPtr hKey, IntPtr hExpKey, int dwBlobType, uint dwFlags, byte[] pbData, ref int pdwDataLen);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptImportKey(IntPtr hProv, byte[] pbData, int dwDataLen, IntPtr hPubKey, uint dwFlags, ref IntPtr phKey);

		[DllImport(Advapi32, SetLastError = true)]
		public static extern bool CryptDestroyKey(IntPtr hKey);
		#endregion

		#region crypt32.dll
		/// <summary>
		/// pfCallerFreeProvOrNCryptKey tells whether the caller owns the returned handle and must
		/// release it; when it is false, the certificate context keeps the handle.
		/// </summary>
		[DllImport(Crypt32, SetLastError = true)]
		public static extern bool CryptAcquireCertificatePrivateKey(IntPtr pCert, uint dwFlags, IntPtr pvParameters, ref IntPtr phCryptProvOrNCryptKey, ref int pdwKeySpec, ref bool pfCallerFreeProvOrNCryptKey);

		[DllImport(Crypt32, SetLastError = true)]
		public static extern bool CryptImportPublicKeyInfo(IntPtr hCryptProv, int dwCertEncodingType, ref CERT_PUBLIC_KEY_INFO pInfo, ref IntPtr phKey);

		[DllImport(Crypt32, CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern bool CryptEncodeObject(int dwCertEncodingType, string lpszStructType, IntPtr pvStructInfo, byte[] pbEncoded, ref int pcbEncoded);

		/// <summary>
		/// pcbStructInfo follows the sizing convention. The decoded structure is written at
		/// pvStructInfo together with the data its pointers refer to, so that block must be sized
		/// by a first call.
		/// </summary>
		[DllImport(Crypt32, CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern bool CryptDecodeObject(int dwCertEncodingType, string lpszStructType, IntPtr pbEncoded, uint cbEncoded, uint dwFlags, IntPtr pvStructInfo, ref uint pcbStructInfo);

		[DllImport(Crypt32, CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern uint CryptMsgCalculateEncodedLength(int dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr pvMsgEncodeInfo, string pszInnerContentObjID, int cbData);

		[DllImport(Crypt32, CharSet = CharSet.Ansi, SetLastError = true)]
		public static extern IntPtr CryptMsgOpenToEncode(int dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr pvMsgEncodeInfo, string pszInnerContentObjID, IntPtr pStreamInfo);

		[DllImport(Crypt32, SetLastError = true)]
		public static extern IntPtr CryptMsgOpenToDecode(int dwMsgEncodingType, uint dwFlags, uint dwMsgType, IntPtr hCryptProv, IntPtr pRecipientInfo, IntPtr pStreamInfo);

		[DllImport(Crypt32, SetLastError = true)]
		public static extern bool CryptMsgUpdate(IntPtr hCryptMsg, byte[] pbData, int cbData, bool fFinal);

		/// <summary>
		/// There are two overloads of the same export. The byte[] one copies raw parameter bytes.
		/// The IntPtr one fills caller-allocated unmanaged memory, which is then read with Marshal
		/// as a structure such as CRYPT_ATTRIBUTES.
		/// </summary>
		[DllImport(Crypt32, SetLastError = true)]
		public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex, byte[] pvData, ref uint pcbData);

		[DllImport(Crypt32, SetLastError = true)]
		public static extern bool CryptMsgGetParam(IntPtr hCryptMsg, uint dwParamType, uint dwIndex, IntPtr pvData, ref uint pcbData);

		[DllImport(Crypt32, SetLastError = true)]
		public static extern bool CryptMsgClose(IntPtr hCryptMsg);

		/// <summary>
		/// rgpbToBeSigned and rgcbToBeSigned are parallel arrays of cToBeSigned pointers and
		/// lengths; with fDetachedSignature set, the content is left out of pbSignedBlob.
		/// </summary>
		[DllImport(Crypt32, SetLastError = true)]
		public static extern bool CryptSignMessage(ref CRYPT_SIGN_MESSAGE_PARA pSignPara, bool fDetachedSignature, int cToBeSigned, IntPtr[] rgpbToBeSigned, int[] rgcbToBeSigned, byte[] pbSignedBlob, ref int pcbSignedBlob);

		/// <summary>
		/// Checks the detached signature of signer dwSignerIndex against the content pieces, which
		/// are passed the same way as to CryptSignMessage.
		/// </summary>
		[DllImport(Crypt32, SetLastError = true)]
		public static extern bool CryptVerifyDetachedMessageSignature(ref CRYPT_VERIFY_MESSAGE_PARA pVerifyPara, int dwSignerIndex, byte[] pbDetachedSignBlob, int cbDetachedSignBlob, int cToBeSigned, IntPtr[] rgpbToBeSigned, int[] rgcbToBeSigned, IntPtr ppSignerCert);
		#endregion

		#region Вспомогательные методы
		/// <summary>
		/// Исключение с последней ошибкой Win32, если вызов не удался
		/// </summary>
		public static void Win32Check(bool result) {
			// Marshal.GetLastWin32Error reads the value saved because of SetLastError = true.
			// Win32Check must therefore run right after the failing call, before another
			// SetLastError call overwrites that value.
			if (!result)
				throw new Win32Exception(Marshal.GetLastWin32Error());
		}

		/// <summary>
		/// Структура в неуправляемой памяти (освобождается вызывающим через FreeHGlobal)
		/// </summary>
		public static IntPtr StructToPtr<T>(T structure) where T : struct {
			// fDeleteOld is false because the block was just allocated and holds no earlier
			// structure to release.
			IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
			Marshal.StructureToPtr(structure, pointer, false);
			return pointer;
		}

		/// <summary>
		/// Копия массива в неуправляемой памяти (освобождается вызывающим через FreeHGlobal)
		/// </summary>
		public static IntPtr ArrayToPtr(byte[] array) {
			IntPtr pointer = Marshal.AllocHGlobal(array.Length);
			// The bytes are copied, so later changes to the array do not reach the native side; a
			// null array throws on Length before anything is allocated.
			Marshal.Copy(array, 0, pointer, array.Length);
			return pointer;
		}

		public static FILETIME DateTimeToFileTime(DateTime dateTime) {
			// ToFileTime converts to UTC first, treating an Unspecified kind as local, and throws
			// for times before the FILETIME epoch.
			long fileTime = dateTime.ToFileTime();
			// The 64-bit count is split into halves. For 0x0000000180000000, the unchecked cast
			// keeps low = 0x80000000 (int -2147483648) and the shift gives high = 1.
			return new FILETIME { dwLowDateTime = unchecked((int)fileTime), dwHighDateTime = (int)(fileTime >> 32) };
		}

		public static DateTime FileTimeToDateTime(FILETIME fileTime) {
			// Casting the low half to uint stops sign extension. Low -2147483648 becomes
			// 0x80000000, and ORed with 1 << 32 it gives 0x180000000; without the cast, the upper
			// 32 bits would all be set. FromFileTime returns local time.
			return DateTime.FromFileTime(((long)fileTime.dwHighDateTime << 32) | (uint)fileTime.dwLowDateTime);
		}
		#endregion
	}
}
