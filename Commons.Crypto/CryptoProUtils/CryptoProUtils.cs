/*
 * Signs, verifies, hashes, encrypts and decrypts data through native CryptoAPI calls made via the
 * MSCrypto wrappers, and finds certificates in Windows certificate stores. Signing builds PKCS#7
 * messages either in one call (SignFile) or step by step with an optional signing-time attribute
 * (MakeSignature). Encryption generates a session key from the sender's private-key provider,
 * encrypts the content with the shared fixed IV, and wraps the session key for the recipient's
 * public key; DecodeDocument reverses these steps with the recipient's key. Native handles are
 * created and released in strict pairs inside try/finally blocks, and certificate checks pick
 * their store from the shared LocalMachineLevel flag.
 */
using Commons.Crypto.MSCryptoAPI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using static Commons.Crypto.MSCryptoAPI.MSCrypto;

namespace Commons.Crypto.CryptoProUtils {
    public static class CryptoProUtils {
        /// <summary>
        /// Process-wide switch read only by the three-argument CheckCertificateValidity, which
        /// SignFile and EncodeDocument call; setting it true makes every later chain build use the
        /// machine context instead of the current user's.
        /// </summary>
        public static bool LocalMachineLevel = false;
        #region Crypto PRO section

        /// <summary>
        /// Определение алгоритма хэширования по алгоритму подписи сертификата
        /// </summary>
        public static string GetHashAlgorithmOID(X509Certificate2 certificate) {
            if (certificate == null)
                throw new ArgumentNullException("certificate", "Не передан сертификат");

            // A certificate with no signature algorithm OID falls back to the default hash instead
            // of throwing, so only a present but unrecognised OID reaches the exception below.
            if ((certificate.SignatureAlgorithm == null) || string.IsNullOrEmpty(certificate.SignatureAlgorithm.Value))
                return szOID_CP_GOST_R3411;

            // Maps the signature algorithm OID to its matching hash OID: the first group (three
            // literal OIDs plus szOID_CP_GOST_R3410EL) yields szOID_CP_GOST_R3411, the 256-bit
            // group yields the 256-bit hash, and the 512-bit group yields the 512-bit hash.
            switch (certificate.SignatureAlgorithm.Value) {
                case "1.2.643.2.2.20":
                case szOID_CP_GOST_R3410EL:
                case "1.2.643.2.2.4":
                case "1.2.643.2.2.3":
                    return szOID_CP_GOST_R3411;

                case szOID_CP_GOST_R3410_12_256:
                case szOID_CP_GOST_R3411_12_256_R3410:
                    return szOID_CP_GOST_R3411_12_256;

                case szOID_CP_GOST_R3410_12_512:
                case szOID_CP_GOST_R3411_12_512_R3410:
                    return szOID_CP_GOST_R3411_12_512;

                default:
                    throw new ECryptoException(string.Format("Не удалось определить алгоритм хэширования для OID {0}", certificate.SignatureAlgorithm.Value));
            }
        }

        /// <summary>
        /// Определение алгоритма подписи по публичному ключу сертификата
        /// </summary>
        public static string GetPublicKeyHashAlgorithm(X509Certificate2 certificate) {
            if (certificate == null)
                throw new ArgumentNullException("certificate", "Не передан сертификат");

            // Chooses the hash from the public key's algorithm rather than the signature
            // algorithm, so it follows the signer's own key type. Unlike GetHashAlgorithmOID, any
            // OID outside the three handled cases throws, with no fallback.
            switch (certificate.PublicKey.Oid.Value) {
                case szOID_CP_GOST_R3410EL:
                    return szOID_CP_GOST_R3411;
                case szOID_CP_GOST_R3410_12_256:
                    return szOID_CP_GOST_R3411_12_256;
                case szOID_CP_GOST_R3410_12_512:
                    return szOID_CP_GOST_R3411_12_512;

                default:
                    throw new ECryptoException(string.Format("Не удалось определить алгоритм хэширования для OID {0}", certificate.PublicKey.Oid.Value));
            }
        }

        /// <summary>
        /// Создает подпись (отделенную, если fullSign = false)
        /// </summary>
        public static byte[] SignFile(string xmlContent, X509Certificate2 certificate, bool fullSign, bool AttachCertificateToSigned = false, DateTime? DateToCheck = null) {
            //выполняем проверку сертификата подписи самостоятельно, .NET отказывает как на неполной трехуровневой цепочке
            CheckCertificateValidity(certificate, DateToCheck ?? DateTime.Today, true);

            byte[] signedFile = null;
            // The hash OID comes from GetPublicKeyHashAlgorithm, so a certificate whose key
            // algorithm is not handled there throws before any native call.
            CRYPT_SIGN_MESSAGE_PARA SignPara = new CRYPT_SIGN_MESSAGE_PARA { cbSize = Marshal.SizeOf(typeof(CRYPT_SIGN_MESSAGE_PARA)),
                dwMsgEncodingType = MY_ENCODING_TYPE, pSigningCert = certificate.Handle, HashAlgorithm = { pszObjId = CryptoProUtils.GetPublicKeyHashAlgorithm(certificate) } };

            // The pinned handle is only allocated when the certificate is attached, and the
            // finally block frees it only when IsAllocated is true.
            GCHandle handle = default;
            if (AttachCertificateToSigned) {
                SignPara.cMsgCert = 1;
                // Alloc boxes the IntPtr value, so the pinned address points at a one-element
                // array holding the certificate context pointer, which is the shape rgpMsgCert
                // expects for cMsgCert = 1.
                handle = GCHandle.Alloc(certificate.Handle, GCHandleType.Pinned);
                SignPara.rgpMsgCert = handle.AddrOfPinnedObject();
            }
            // The string is marshalled as ANSI bytes in unmanaged memory because CryptSignMessage
            // takes raw byte pointers; this memory is freed in the finally block.
            IntPtr xmlDataPtr = Marshal.StringToHGlobalAnsi(xmlContent);
            try {
                // One data element is signed, and its byte length is taken from the string's
                // character count.
                int[] dataIndexes = { xmlContent.Length };
                int bufferSource = 0; 

                // First call, with a null output buffer, only reports the needed size in
                // bufferSource. Passing !fullSign as the detached flag means fullSign = false
                // yields a signature without embedded content.
                if (!MSCrypto.CryptSignMessage(ref SignPara, !fullSign, 1, new[] { xmlDataPtr }, dataIndexes, null, ref bufferSource)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                signedFile = new byte[bufferSource];
                // Second call writes the message into the buffer sized by the first call, and may
                // lower bufferSource.
                if (!MSCrypto.CryptSignMessage(ref SignPara, !fullSign, 1, new[] { xmlDataPtr }, dataIndexes, signedFile, ref bufferSource)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            } finally {
                Marshal.FreeHGlobal(xmlDataPtr);
                if (handle.IsAllocated) handle.Free();
            }

            // Keeps the certificate object alive until the native calls that used its Handle have
            // finished.
            GC.KeepAlive(certificate);
            return signedFile;
        }

        /// <summary>
        /// Создание "подписи вручную" с последующей подписью времени
        /// </summary>
        public static byte[] MakeSignature(byte[] contentToMakeSignature, X509Certificate2 certificate, DateTime signDateTime, bool implementTimeStamp, ref IntPtr providerContext) {
            // An empty or null content, a null certificate and a zero provider handle are all
            // rejected before any native structure is built.
            if (contentToMakeSignature == null || contentToMakeSignature.Length == 0)
                throw new ECryptoException("Не передано содержимое для подписи");
            if (certificate == null)
                throw new ECryptoException("Не передан хэндл сертификата для подписи");
            if (providerContext == IntPtr.Zero)
                throw new ECryptoException("Не передан криптопровайдер");

            StaticIntPtr SignedTimeDataPtr = null, SignedTimeBlobPtr = null, AuthAttributesPtr = null;

            // Copies the native CERT_CONTEXT behind the certificate handle only to take pCertInfo,
            // which identifies the signer to the message encoder.
            var cert = (CERT_CONTEXT)Marshal.PtrToStructure(certificate.Handle, typeof(CERT_CONTEXT));

            // The signer uses the caller-supplied provider context with the AT_KEYEXCHANGE key
            // spec, so providerContext must hold that certificate's private key, for example as
            // obtained from BeginCryptSession.
            CMSG_SIGNER_ENCODE_INFO signer1 = new CMSG_SIGNER_ENCODE_INFO {
                cbSize = Marshal.SizeOf(typeof(CMSG_SIGNER_ENCODE_INFO)),
                HashAlgorithm = new CRYPT_ALGORITHM_IDENTIFIER() { pszObjId = CryptoProUtils.GetPublicKeyHashAlgorithm(certificate) },
                SignerId = new CERT_ID(),
                pCertInfo = cert.pCertInfo,
                hCryptProv = providerContext,
                dwKeySpec = AT_KEYEXCHANGE
            };
            // When requested, the signing time is added as the only authenticated attribute. Its
            // data must stay in unmanaged memory until the message has been encoded, so the three
            // pointers are kept outside this block.
            if (implementTimeStamp) {
                //Подпись времени подписания
                byte[] SignedTimeData;
                int signedTimeInfoLength = 0;
                // Converts signDateTime to a FILETIME and DER-encodes it under
                // szOID_RSA_signingTime, using the usual two-call pattern: size first, then the
                // data.
                FILETIME signedTime = DateTimeToFileTime(signDateTime);
                using (StaticIntPtr signedTimePtr = new StaticIntPtr(StructToPtr(signedTime))) {
                    if (!MSCrypto.CryptEncodeObject(MY_ENCODING_TYPE, szOID_RSA_signingTime, signedTimePtr.pointer, null, ref signedTimeInfoLength)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    SignedTimeData = new byte[signedTimeInfoLength];
                    if (!MSCrypto.CryptEncodeObject(MY_ENCODING_TYPE, szOID_RSA_signingTime, signedTimePtr.pointer, SignedTimeData, ref signedTimeInfoLength)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                // Builds the nested native chain from the inside out: encoded bytes, then a
                // CRYPT_ATTR_BLOB pointing at them, then a CRYPT_ATTRIBUTE with one value pointing
                // at the blob.
                SignedTimeDataPtr = new StaticIntPtr(ArrayToPtr(SignedTimeData));
                CRYPT_ATTR_BLOB signedTimeBlob = new CRYPT_ATTR_BLOB { cbData = signedTimeInfoLength, pbData = SignedTimeDataPtr.pointer };
                SignedTimeBlobPtr = new StaticIntPtr(StructToPtr(signedTimeBlob));
                CRYPT_ATTRIBUTE authAttribute = new CRYPT_ATTRIBUTE { pszObjId = szOID_RSA_signingTime, cValue = 1, rgValue = SignedTimeBlobPtr.pointer };

                // cAuthAttr = 1 must agree with rgAuthAttr, which points at the single attribute
                // built above.
                signer1.cAuthAttr = 1;
                AuthAttributesPtr = new StaticIntPtr(StructToPtr(authAttribute));
                signer1.rgAuthAttr = AuthAttributesPtr.pointer;
            }

            // The signer structure is copied to unmanaged memory because CMSG_SIGNED_ENCODE_INFO
            // references its signers through a pointer (one signer here).
            using (StaticIntPtr signerIntPtr = new StaticIntPtr(StructToPtr(signer1))) {
                CMSG_SIGNED_ENCODE_INFO signedEncodeInfo = new CMSG_SIGNED_ENCODE_INFO {
                    cbSize = Marshal.SizeOf(typeof(CMSG_SIGNED_ENCODE_INFO)),
                    cSigners = 1,
                    rgSigners = signerIntPtr.pointer
                };
                using (StaticIntPtr signedEncodeIntPtr = new StaticIntPtr(StructToPtr(signedEncodeInfo))) {
                    int cbData = contentToMakeSignature.Length;
                    // Asks for the encoded length of a CMSG_SIGNED message over cbData bytes; a
                    // result of 0 signals failure. This length is used to size the output buffer.
                    uint bufferSize = CryptMsgCalculateEncodedLength(MY_ENCODING_TYPE, 4, CMSG_SIGNED, signedEncodeIntPtr.pointer, null, cbData);
                    if (bufferSize == 0) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    byte[] encodedBlob = new byte[bufferSize];

                    // Opens the encode handle with the same flags and encode info as the length
                    // calculation, so the buffer sized above fits this message.
                    var hMsg = CryptMsgOpenToEncode(MY_ENCODING_TYPE, 4, CMSG_SIGNED, signedEncodeIntPtr.pointer, null, IntPtr.Zero);
                    if (hMsg == IntPtr.Zero) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    try {
                        // All content is passed in a single update with the final flag set, which
                        // completes signing.
                        if (!MSCrypto.CryptMsgUpdate(hMsg, contentToMakeSignature, contentToMakeSignature.Length, true)) {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                        // Reads the encoded message into encodedBlob; bufferSize is updated to the
                        // real length, which may be smaller than the calculated one.
                        if (!MSCrypto.CryptMsgGetParam(hMsg, 2, 0, encodedBlob, ref bufferSize)) {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                        // Trims the result to the real length. For example, if 1200 bytes were
                        // reserved but 1180 were written, only those 1180 bytes are returned.
                        byte[] buffer = new byte[bufferSize];
                        System.Array.Copy(encodedBlob, buffer, bufferSize);
                        
                        // The timestamp allocations are released only after CryptMsgGetParam has
                        // finished with the attribute they describe.
                        if (implementTimeStamp) {
                            if (SignedTimeDataPtr != null) SignedTimeDataPtr.Dispose();
                            if (SignedTimeBlobPtr != null) SignedTimeBlobPtr.Dispose();
                            if (AuthAttributesPtr != null) AuthAttributesPtr.Dispose();
                        }
                        return buffer;
                    } finally {
                        // Closes the message handle on every path; a failing close throws from
                        // inside the finally block.
                        if (!MSCrypto.CryptMsgClose(hMsg)) {
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Получение метки времени подписи из блоба
        /// </summary>
        public static bool GetSignatureDateTime(byte[] signatureValue, out DateTime signatureDateTime) {
            // Opens a decode handle with no message type and no stream info, so the type is read
            // from the blob itself.
            IntPtr verifyHandle = MSCrypto.CryptMsgOpenToDecode(MY_ENCODING_TYPE, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (verifyHandle == IntPtr.Zero) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try {
                // The whole signature is supplied in one final update; a malformed blob fails here
                // through Win32Check.
                MSCrypto.Win32Check(MSCrypto.CryptMsgUpdate(verifyHandle, signatureValue, signatureValue.Length, true));

                uint attrBufferSource = 0;
                // Size query for the first signer's (index 0) authenticated attributes. A
                // signature without them returns false with DateTime.Now, so callers must check
                // the return value before trusting the date.
                if (!MSCrypto.CryptMsgGetParam(verifyHandle, CMSG_SIGNER_AUTH_ATTR_PARAM, 0, null, ref attrBufferSource)) {
                    if ((uint)Marshal.GetLastWin32Error() == CRYPT_E_ATTRIBUTES_MISSING) {
                        signatureDateTime = DateTime.Now;
                        return false;
                    }
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Allocates exactly the reported size and reads the attribute set. The buffer
                // holds a CRYPT_ATTRIBUTES header whose rgAttr points further into the same
                // allocation.
                using (StaticIntPtr authPtr = new StaticIntPtr(Marshal.AllocHGlobal(Convert.ToInt32(attrBufferSource)))) {
                    MSCrypto.Win32Check(MSCrypto.CryptMsgGetParam(verifyHandle, CMSG_SIGNER_AUTH_ATTR_PARAM, 0, authPtr.pointer, ref attrBufferSource));

                    // Copies the whole attribute array into managed bytes. Each loop pass then
                    // copies one element-sized slice back to unmanaged memory so it can be
                    // marshalled as a CRYPT_ATTRIBUTE.
                    int authAttributeInfoLength = Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE));
                    CRYPT_ATTRIBUTES authAttributes = (CRYPT_ATTRIBUTES)Marshal.PtrToStructure(authPtr.pointer, typeof(CRYPT_ATTRIBUTES));
                    byte[] authAttributesBytes = new byte[Marshal.SizeOf(typeof(CRYPT_ATTRIBUTE)) * authAttributes.cAttr];
                    Marshal.Copy(authAttributes.rgAttr, authAttributesBytes, 0, authAttributesBytes.Length);

                    // Walks the attributes in order and returns at the first signingTime
                    // attribute; any later ones are ignored.
                    for (int i = 0; i < authAttributes.cAttr; i++) {//Ищем метку времени
                        using (StaticIntPtr SignAttrPtr = new StaticIntPtr(Marshal.AllocHGlobal(authAttributeInfoLength))) {
                            Marshal.Copy(authAttributesBytes, authAttributeInfoLength * i, SignAttrPtr.pointer, authAttributeInfoLength);
                            CRYPT_ATTRIBUTE authAttribute = (CRYPT_ATTRIBUTE)Marshal.PtrToStructure(SignAttrPtr.pointer, typeof(CRYPT_ATTRIBUTE));
                            // Only the first value of the attribute is decoded. rgValue points at
                            // its blob, whose pbData/cbData hold the DER-encoded time.
                            if (authAttribute.pszObjId == szOID_RSA_signingTime) {
                                CRYPTOAPI_BLOB BlobData = (CRYPTOAPI_BLOB)Marshal.PtrToStructure(authAttribute.rgValue, typeof(CRYPTOAPI_BLOB));
                                uint dataSize = 0;

                                // Two-call decode: the first call reports the size of the decoded
                                // FILETIME structure, the second writes it into a buffer of that
                                // size.
                                MSCrypto.Win32Check(MSCrypto.CryptDecodeObject(MY_ENCODING_TYPE, szOID_RSA_signingTime, BlobData.pbData, Convert.ToUInt32(BlobData.cbData), 0, IntPtr.Zero, ref dataSize));

                                
                                using (StaticIntPtr decodedDataPtr = new StaticIntPtr(Marshal.AllocHGlobal(Convert.ToInt32(dataSize)))) {
                                    MSCrypto.Win32Check(MSCrypto.CryptDecodeObject(MY_ENCODING_TYPE, szOID_RSA_signingTime, BlobData.pbData, Convert.ToUInt32(BlobData.cbData), 0, decodedDataPtr.pointer, ref dataSize));
                                    FILETIME filetime = (FILETIME)Marshal.PtrToStructure(decodedDataPtr.pointer, typeof(FILETIME));
                                    signatureDateTime = FileTimeToDateTime(filetime);
                                }
                                return true;
                            }
                        }
                    }
                }

                // Reached when attributes exist but none is signingTime; this gives the same
                // false-with-current-time result as the missing-attributes case.
                signatureDateTime = DateTime.Now;
                return false;

            } finally {
                // The decode handle is closed on every path, including after an early return; a
                // failing close throws.
                MSCrypto.Win32Check(MSCrypto.CryptMsgClose(verifyHandle));
            }
        }


        /// <summary>
        /// Проверка подписи на документ
        /// </summary>
        /// <param name="docSignature">Файл подписи</param>
        /// <param name="docSource">Исходный документ</param>
        /// <param name="certificate">Сертификат</param>
        public static bool VerifyFileParts(byte[] docSignature, string docSource, ref X509Certificate2 certificate) {
            bool result = false;
            // The signer-certificate callback always returns pvGetArg, the handle of the
            // certificate the caller passed, so the signature is checked against that certificate
            // whatever signer the message names. The ref parameter is never reassigned.
            CRYPT_VERIFY_MESSAGE_PARA CryptVerifyPara = new CRYPT_VERIFY_MESSAGE_PARA {
                cbSize = Marshal.SizeOf(typeof(CRYPT_VERIFY_MESSAGE_PARA)),
                dwMsgAndCertEncodingType = MY_ENCODING_TYPE,
                pfnGetSignerCertificate = (pvGetArg, dwCertEncodingType, pSignerId, hMsgCertStore) => pvGetArg,
                pvGetArg = certificate.Handle };
            // The detached content is one ANSI-marshalled buffer whose length is the string's
            // character count. It must match the bytes that SignFile signed for verification to
            // succeed.
            int[] contentSize = { docSource.Length };
            IntPtr[] file = { Marshal.StringToHGlobalAnsi(docSource) };

            try {
                result = CryptVerifyDetachedMessageSignature(ref CryptVerifyPara, 0, docSignature, docSignature.Length, 1, file, contentSize, IntPtr.Zero);
                // A false result with this one error code is returned as a failed verification;
                // any other error becomes a Win32Exception. The error is read right after the
                // call, before other native calls can overwrite it.
                if (!result && Marshal.GetLastWin32Error() != -2146893818) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                return result;
            } finally {
                Marshal.FreeHGlobal(file[0]);
            }
        }

        /// <summary>
        /// Проверка корректности сертификата
        /// </summary>
        public static void CheckCertificateValidity(X509Certificate2 certificate, DateTime DateToCheck, bool CheckTrustedChain = true) {
            bool timeNotValid, revoked, badSignature;
            string stringError;

            // Delegates to the full overload using the shared LocalMachineLevel flag and turns a
            // failed check into ENoCertificateFound. The message joins a text for each flag that
            // is set, then the detailed lines collected by the overload.
            if (!CheckCertificateValidity(LocalMachineLevel, certificate, DateToCheck, out revoked, out badSignature, out timeNotValid, out stringError, CheckTrustedChain))
                throw new ENoCertificateFound("Сертификат пользователя не проходит проверку: " +
                    (timeNotValid ? "сертификат устарел или не начал действовать\n\r" : string.Empty) +
                    (badSignature ? "собственная ЭЦП сертификата нарушена, данные повреждены\n\r" : string.Empty) +
                    (revoked ? "сертификат был отозван (был выпущен CRL, отзывающий сертификат\n\r" : string.Empty) + stringError);
        }

        /// <summary>
        /// Проверка корректности сертификата
        /// </summary>
        public static bool CheckCertificateValidity(bool localMachine, X509Certificate2 certificate, DateTime DateToCheck, out bool revoked, out bool badSignature, out bool timeNotValid, out string ErrorText, bool CheckTrustedChain = true) {
            StringBuilder stringBuilder = new StringBuilder();
            // The chain is built with offline revocation checking. The result of Build is not
            // used; only the elements and status entries it fills in are examined below.
            X509Chain certificateChain = new X509Chain(localMachine);
            GC.SuppressFinalize(certificateChain);
            certificateChain.ChainPolicy.RevocationMode = X509RevocationMode.Offline;//если это не цепишь цепь по списку отозванных - офигенно тормозит
            certificateChain.Build(certificate);

            timeNotValid = false;
            // Checks validity dates for every element from the leaf upwards and stops at the first
            // failure, so at most one expired or not-yet-valid certificate is reported.
            IEnumerator chainElementsEnumerator = certificateChain.ChainElements.GetEnumerator();
            while (chainElementsEnumerator.MoveNext()) {
                X509ChainElement elementOfChain = (X509ChainElement)chainElementsEnumerator.Current;
                // Not-before is compared on date parts only, so a certificate starting later on
                // the same day as DateToCheck passes. Not-after compares a date to the full
                // DateToCheck: with DateTime.Today (midnight), a certificate expiring that very
                // day has NotAfter.Date equal to it and still passes.
                if ((elementOfChain.Certificate.NotBefore.Date > DateToCheck.Date) || (elementOfChain.Certificate.NotAfter.Date < DateToCheck)) {
                    stringBuilder.AppendLine($"Сертификат на имя {elementOfChain.Certificate.SubjectName.Name} (SN{elementOfChain.Certificate.GetSerialNumberString()}): {(elementOfChain.Certificate.NotBefore.Date > DateToCheck.Date ? "не начал действовать (" + elementOfChain.Certificate.GetEffectiveDateString() : "устарел (" + elementOfChain.Certificate.GetExpirationDateString())}) ");
                    timeNotValid = true;
                    break;
                }
            }
            badSignature = false;
            revoked = false;
            bool untrustedRoot = false;
            // Chain status is examined only when CheckTrustedChain is true. Only the first entry
            // equal to NotSignatureValid, Revoked or UntrustedRoot is recorded, and other
            // statuses, such as an incomplete chain, do not fail the check.
            if (CheckTrustedChain) {
                foreach (X509ChainStatus chainStatus in certificateChain.ChainStatus) {
                    if (chainStatus.Status == X509ChainStatusFlags.NotSignatureValid) {
                        badSignature = true;
                        stringBuilder.AppendLine(chainStatus.StatusInformation);
                        break;
                    }
                    if (chainStatus.Status == X509ChainStatusFlags.Revoked) {
                        revoked = true;
                        stringBuilder.AppendLine(chainStatus.StatusInformation);
                        break;
                    }
                    if (chainStatus.Status == X509ChainStatusFlags.UntrustedRoot) {
                        untrustedRoot = true;
                        stringBuilder.AppendLine(chainStatus.StatusInformation);
                        break;
                    }
                }
            }
            ErrorText = stringBuilder.ToString();
            // Any of the four conditions fails the check. ErrorText is always assigned and is
            // empty when no problem was recorded.
            return !(badSignature || timeNotValid || revoked || untrustedRoot);
        }

        /// <summary>
        /// Проверка наличия CryptoPro CSP
        /// </summary>
        /// <param name="expectedProvider">Ожидаемое имя провайдера</param>
        public static bool CheckCryptoProProvider(string expectedProvider = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider") {
            bool result;
            uint dwIndex = 0, dwTypeSource = 0;

            // Enumerates installed providers by index until the enumeration reports
            // ERROR_NO_MORE_ITEMS, which yields false. Any other enumeration error throws.
            for (; ;) {
                uint provNameLength = 0;
                // First call per index passes a null name buffer, so only the name length is
                // returned in provNameLength.
                result = MSCrypto.CryptEnumProviders(dwIndex, IntPtr.Zero, 0, ref dwTypeSource, null, ref provNameLength);
                if (!result) {
                    if (Marshal.GetLastWin32Error() != ERROR_NO_MORE_ITEMS) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    return false;
                }
                
                // The StringBuilder capacity comes from the reported length, and the second call
                // fills it with the provider name.
                StringBuilder provName = new StringBuilder((int)provNameLength);

                result = MSCrypto.CryptEnumProviders(dwIndex, IntPtr.Zero, 0, ref dwTypeSource, provName, ref provNameLength);
                // Exact, case-sensitive comparison with expectedProvider; the first match stops
                // the enumeration.
                if (provName.ToString() == expectedProvider) {
                    return true;
                }

                dwIndex++;
            }
        }

        /// <summary>
        /// Получение значения хэш-функции
        /// </summary>
        public static byte[] GetHashValue(string hashSource, string provider = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", int type = CryptoProAPI.PROV_GOST_2001_DH, int algorithmId = CryptoProAPI.CALG_GR3411) {
            byte[] hashValue = null;

            IntPtr cryptoProvider = IntPtr.Zero;
            // CRYPT_VERIFYCONTEXT acquires the provider without a key container, which is enough
            // for hashing. The provider, type and algorithm defaults have to describe a compatible
            // combination.
            if (!MSCrypto.CryptAcquireContext(ref cryptoProvider, null, provider, type, CRYPT_VERIFYCONTEXT)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try {
                IntPtr hashSession = IntPtr.Zero;
                if (!MSCrypto.CryptCreateHash(cryptoProvider, algorithmId, IntPtr.Zero, 0, ref hashSession)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try {
                    // Hashes the UTF-8 bytes of the string, so the same text always produces the
                    // same hash whatever the platform's ANSI code page.
                    var hashSourceBytes = Encoding.UTF8.GetBytes(hashSource);
                    if (!MSCrypto.CryptHashData(hashSession, hashSourceBytes, hashSourceBytes.Length, 0)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    int dwDataLen = 0;
                    // Two-call retrieval of HP_HASHVAL: the size first, then the value into an
                    // array of that size.
                    if (!MSCrypto.CryptGetHashParam(hashSession, CryptoProAPI.HP_HASHVAL, null, ref dwDataLen, 0)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    hashValue = new byte[dwDataLen];
                    if (!MSCrypto.CryptGetHashParam(hashSession, CryptoProAPI.HP_HASHVAL, hashValue, ref dwDataLen, 0)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                } finally {
                    // The hash object is destroyed before the context is released. The nested
                    // finally blocks keep this order even when hashing throws.
                    if (!MSCrypto.CryptDestroyHash(hashSession)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            } finally {
                if (!MSCrypto.CryptReleaseContext(cryptoProvider, 0)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            return hashValue;
        }

        public static void BeginCryptSession(X509Certificate2 certificate, ref IntPtr providerContext, out bool canRelease) {
            canRelease = true;
            int keySpec = 0;
            // Obtains the provider context holding the certificate's private key. canRelease is
            // set by the call and tells the caller whether it must release the context later.
            if (!MSCrypto.CryptAcquireCertificatePrivateKey(certificate.Handle, 1, IntPtr.Zero, ref providerContext, ref keySpec, ref canRelease)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Доступ к сертификату
        /// </summary>
        public static void BeginCryptSession(X509Certificate2 certificate, bool makeSessionKey, out IntPtr providerContext, out IntPtr sessionKey, out bool canRelease) {
            providerContext = IntPtr.Zero;
            canRelease = true;
            sessionKey = IntPtr.Zero;
            int keySpec = 0;
            // Same private-key acquisition as the ref overload. providerContext and sessionKey
            // start as zero so that every out value is assigned before a possible throw.
            if (!MSCrypto.CryptAcquireCertificatePrivateKey(certificate.Handle, 1, IntPtr.Zero, ref providerContext, ref keySpec, ref canRelease)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            if (makeSessionKey) {
                // Generates an exportable CALG_G28147 session key in the private-key provider. It
                // must be exportable so that EncryptSessionKey can wrap it as a SIMPLEBLOB.
                if (!MSCrypto.CryptGenKey(providerContext, CryptoProAPI.CALG_G28147, CRYPT_EXPORTABLE, ref sessionKey)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Sets key parameter 4 to the value 4 (as little-endian bytes) on the new session
                // key, before any content is encrypted with it.
                var cipherMode = BitConverter.GetBytes(4);
                if (!MSCrypto.CryptSetKeyParam(sessionKey, 4, cipherMode, 0)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }

        /// <summary>
        /// Шифрование контента
        /// </summary>
        private static byte[] EncryptContent(IntPtr sessionKey, byte[] contentToEncrypt) {
            // Only a null array is rejected here; an empty array goes on to the native call.
            if (contentToEncrypt == null) {
                throw new Exception("Нет данных для шифрования");
            }

            // Sets the shared fixed IV before every encryption. DecryptContent sets the same IV,
            // and that pairing is what lets a document be decrypted.
            if (!MSCrypto.CryptSetKeyParam(sessionKey, KP_IV, IV, 0)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // The data is encrypted in place in an unmanaged buffer sized exactly to the input.
            // The final flag is set, and the output is read back at the input's length.
            uint cipherLen = (uint)contentToEncrypt.Length;
            var encrytedContent = new byte[contentToEncrypt.Length];
            IntPtr pClearData = Marshal.AllocHGlobal(contentToEncrypt.Length);
            try {
                Marshal.Copy(contentToEncrypt, 0, pClearData, contentToEncrypt.Length);
                if (!MSCrypto.CryptEncrypt(sessionKey, IntPtr.Zero, 1, 0, pClearData, ref cipherLen, (uint)encrytedContent.Length)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Copies the ciphertext back from the same unmanaged buffer. The finally block
                // frees it whether or not encryption succeeded.
                Marshal.Copy(pClearData, encrytedContent, 0, encrytedContent.Length);
                return encrytedContent;
            } finally {
                Marshal.FreeHGlobal(pClearData);
            }
        }

        /// <summary>
        /// Шифрование сеансового ключа
        /// </summary>
        private static byte[] EncryptSessionKey(IntPtr providerContext, IntPtr sessionKey, byte[] destPublicKey) {
            if (providerContext == IntPtr.Zero) {
                throw new Exception("Не передан описатель криптопровайдера");
            }

            byte[] encryptedSessionKey = null;
            IntPtr userKey = IntPtr.Zero; //получаем дескриптор ключа обмена
            // Gets the sender's exchange key, which serves as the private half when the
            // recipient's public key is imported below.
            if (!MSCrypto.CryptGetUserKey(providerContext, AT_KEYEXCHANGE, ref userKey)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try {
                IntPtr hEncryptKey = IntPtr.Zero; //импортируем публичный ключ получателя
                // Importing the recipient's PUBLICKEYBLOB with userKey as the import key yields
                // hEncryptKey. The session key is then exported under this key.
                if (!MSCrypto.CryptImportKey(providerContext, destPublicKey, destPublicKey.Length, userKey, 0, ref hEncryptKey)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try {
                    int dwDataLen = 0;
                    // Two-call export of the session key as a SIMPLEBLOB wrapped by hEncryptKey.
                    // The resulting bytes are what EncodeDocument returns as sessionKey.
                    if (!MSCrypto.CryptExportKey(sessionKey, hEncryptKey, SIMPLEBLOB, 0, null, ref dwDataLen)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    encryptedSessionKey = new byte[dwDataLen];
                    if (!MSCrypto.CryptExportKey(sessionKey, hEncryptKey, SIMPLEBLOB, 0, encryptedSessionKey, ref dwDataLen)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                } finally {
                    // The import key is destroyed before the user key, the reverse of their
                    // creation order.
                    if (!MSCrypto.CryptDestroyKey(hEncryptKey)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            } finally {
                if (!MSCrypto.CryptDestroyKey(userKey)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            return encryptedSessionKey;
        }

        /// <summary>
        /// Copies the array to newly allocated HGlobal memory; the caller owns the pointer and must
        /// free it with FreeHGlobal.
        /// </summary>
        private static IntPtr ByteArrayToIntPtr(byte[] srcArray) {
            IntPtr pstr = Marshal.AllocHGlobal(srcArray.Length);
            Marshal.Copy(srcArray, 0, pstr, srcArray.Length);
            return pstr;
        }

        /// <summary>
        /// Получение публичного ключа
        /// </summary>
        public static byte[] GetPublicKeyBLOB(IntPtr cryptProviderHandle, X509Certificate2 certificate) {
            IntPtr publicKey = IntPtr.Zero;
            int dataLength;
            byte[] dataBuffer;

            // A null certificate exports the provider's own exchange public key. Otherwise the
            // certificate's public key is imported into the given provider.
            if (certificate == null) {
                if (!MSCrypto.CryptGetUserKey(cryptProviderHandle, AT_KEYEXCHANGE, ref publicKey)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            } else {
                // The algorithm OID is taken from the public key's encoded parameters, and both
                // the parameters and the key bytes are copied to unmanaged memory for the
                // CERT_PUBLIC_KEY_INFO.
                CERT_PUBLIC_KEY_INFO publicKeyInfo = new CERT_PUBLIC_KEY_INFO {
                    Algorithm = new CRYPT_ALGORITHM_IDENTIFIER() { pszObjId = certificate.PublicKey.EncodedParameters.Oid.Value, Parameters = new CRYPTOAPI_BLOB { cbData = certificate.PublicKey.EncodedParameters.RawData.Length, pbData = ByteArrayToIntPtr(certificate.PublicKey.EncodedParameters.RawData) } },
                    PublicKey = new CRYPT_BIT_BLOB { cbData = certificate.PublicKey.EncodedKeyValue.RawData.Length, pbData = ByteArrayToIntPtr(certificate.PublicKey.EncodedKeyValue.RawData) }
                };

                try {
                    // Both unmanaged copies are freed in the finally block after the import,
                    // whether or not it succeeds.
                    if (!MSCrypto.CryptImportPublicKeyInfo(cryptProviderHandle, MY_ENCODING_TYPE, ref publicKeyInfo, ref publicKey)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                } finally {
                    //очищаем глобальную память
                    Marshal.FreeHGlobal(publicKeyInfo.PublicKey.pbData);
                    Marshal.FreeHGlobal(publicKeyInfo.Algorithm.Parameters.pbData);
                }
            }

            // Two-call export of the key as a PUBLICKEYBLOB with no wrapping key. This blob is
            // what EncryptSessionKey and DecryptSessionKey import.
            dataLength = 0;
            if (!MSCrypto.CryptExportKey(publicKey, IntPtr.Zero, PUBLICKEYBLOB, 0, null, ref dataLength)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            dataBuffer = new byte[dataLength];

            if (!MSCrypto.CryptExportKey(publicKey, IntPtr.Zero, PUBLICKEYBLOB, 0, dataBuffer, ref dataLength)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // The key handle from either branch is destroyed after export; a failed export throws
            // before this line runs.
            if (!MSCrypto.CryptDestroyKey(publicKey)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return dataBuffer;
        }

        /// <summary>
        /// Расшифровка сеансового ключа
        /// </summary>
        /// <param name="providerContext">Хэндл провайдера</param>
        /// <param name="publicKey">Публичный ключ отправителя</param>
        /// <param name="encSessionKey">Зашифрованный сессионный ключ</param>
        private static IntPtr DecryptSessionKey(IntPtr providerContext, byte[] publicKey, byte[] encSessionKey) {
            if (providerContext == IntPtr.Zero) {
                throw new Exception("Не передан описатель криптопровайдера");
            }

            // Mirror of EncryptSessionKey: the recipient's exchange key plus the sender's public
            // key reproduce the wrapping key that was used when the session key was exported.
            IntPtr userKey = IntPtr.Zero;
            IntPtr sessionKeyHandle = IntPtr.Zero;

            //получаем дескриптор ключа обмена
            if (!MSCrypto.CryptGetUserKey(providerContext, AT_KEYEXCHANGE, ref userKey)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try {
                var hEncryptKey = IntPtr.Zero; //Импортируем публичный ключ отправителя
                // The sender's PUBLICKEYBLOB is imported with the own exchange key, yielding the
                // key that unwraps the SIMPLEBLOB.
                if (!MSCrypto.CryptImportKey(providerContext, publicKey, publicKey.Length, userKey, 0, ref hEncryptKey)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                try {
                    // Importing the encrypted session key under hEncryptKey produces a usable
                    // session key handle. The handle is returned, and the caller must destroy it.
                    if (!MSCrypto.CryptImportKey(providerContext, encSessionKey, encSessionKey.Length, hEncryptKey, 0, ref sessionKeyHandle)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                } finally {
                    if (!MSCrypto.CryptDestroyKey(hEncryptKey)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            } finally {
                if (!MSCrypto.CryptDestroyKey(userKey)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            // Both helper keys are already destroyed; only the session key handle is still live.
            return sessionKeyHandle;
        }

        /// <summary>
        /// Расшифровка контента
        /// </summary>
        private static byte[] DecryptContent(IntPtr sessionKey, byte[] contentToDecrypt) {
            // An empty array is rejected; a null array would fail here on the Length access.
            if (contentToDecrypt.Length == 0) {
                throw new Exception("Нет данных для расшифровки");
            }

            // Sets the same fixed IV that EncryptContent used; a different IV would produce
            // different plaintext.
            if (!MSCrypto.CryptSetKeyParam(sessionKey, KP_IV, IV, 0)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var result = new byte[contentToDecrypt.Length];
            IntPtr pClearData = Marshal.AllocHGlobal(contentToDecrypt.Length);
            try {
                Marshal.Copy(contentToDecrypt, 0, pClearData, contentToDecrypt.Length);
                uint cipherLen = (uint)contentToDecrypt.Length;
                // Decrypts in place with the final flag set. The result array has the input's
                // length, and the bytes are copied back at that length.
                if (!MSCrypto.CryptDecrypt(sessionKey, IntPtr.Zero, 1, 0, pClearData, ref cipherLen)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                Marshal.Copy(pClearData, result, 0, result.Length);
                return result;
            } finally {
                Marshal.FreeHGlobal(pClearData);
            }
        }

        /// <summary>
        /// Освобождение криптопровайдера
        /// </summary>
        public static void EndCryptSession(ref IntPtr provHandle) {
            //Освобождаем контекст.
            if (!MSCrypto.CryptReleaseContext(provHandle, 0)) {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Шифрование документа
        /// </summary>
        /// <param name="documentSource">Исходный документ</param>
        /// <param name="ownCertifucate">Собственный сертфикат</param>
        /// <param name="recepientCertificate">Сертификат получателя</param>
        /// <param name="encryptedDoc">Зашифрованный документ</param>
        /// <param name="sessionKey">Симметричный ключ шифрования</param>
        public static void EncodeDocument(byte[] documentSource, X509Certificate2 ownCertifucate, X509Certificate2 recepientCertificate, out byte[] encryptedDoc, out byte[] sessionKey) {
            // Fails early when the expected provider is not installed. The default provider name
            // from CheckCryptoProProvider is used.
            if (!CheckCryptoProProvider()) {
                throw new Exception("Система CryptoPro CSP не установлена или повреждена");
            }
            //выполняем проверку сертификата  подписи самостоятельно, .NET отказывает на неполной трехуровневой цепочке
            CheckCertificateValidity(ownCertifucate, DateTime.Today, true);
            // Both certificates are validated for today's date against a trusted chain before any
            // key is touched; a failure throws ENoCertificateFound.
            CheckCertificateValidity(recepientCertificate, DateTime.Today, true);

            IntPtr provClient, sessionKeyAsHandle;
            bool canRelease;
            // Opens the sender's private-key provider and generates the session key that encrypts
            // the content.
            BeginCryptSession(ownCertifucate, true, out provClient, out sessionKeyAsHandle, out canRelease);
            try {
                // The content is encrypted first. The recipient's public key is then imported into
                // the same provider, because the session key can only be wrapped inside the
                // provider where it lives.
                encryptedDoc = EncryptContent(sessionKeyAsHandle, documentSource);
                byte[] recepientPublicKey = GetPublicKeyBLOB(provClient, recepientCertificate);
                sessionKey = EncryptSessionKey(provClient, sessionKeyAsHandle, recepientPublicKey);
            } finally {
                // The session key is destroyed before the provider context is released. The
                // context is released only when the acquisition said the caller owns it.
                if (!MSCrypto.CryptDestroyKey(sessionKeyAsHandle)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                if (canRelease) EndCryptSession(ref provClient);
            }
            // Keeps both certificates reachable until all native work that used their handles has
            // finished.
            GC.KeepAlive(recepientCertificate);
            GC.KeepAlive(ownCertifucate);
        }

        /// <summary>
        /// Расшифровка документа
        /// </summary>
        /// <param name="encodedDocument">Зашифрованный документ</param>
        /// <param name="ownCertifucate">Собственный сертификат</param>
        /// <param name="recepientCertificate">Сертификат отправителя</param>
        /// <param name="sessionKey">Симметричный ключ персонального шифрования</param>
        /// <param name="decodedDocument">Расшифрованный документ</param>
        public static void DecodeDocument(byte[] encodedDocument, X509Certificate2 ownCertifucate, X509Certificate2 recepientCertificate, byte[] sessionKey, out byte[] decodedDocument) {
            if (!CheckCryptoProProvider()) {
                throw new Exception("Система CryptoPro CSP не установлена или повреждена");
            }
            IntPtr provRecipient, sessionKeyAsHandle;
            bool canRelease;
            // No session key is generated for decryption (makeSessionKey false); the key comes
            // from unwrapping the sessionKey bytes instead.
            BeginCryptSession(ownCertifucate, false, out provRecipient, out sessionKeyAsHandle, out canRelease);
            try {
                // The other party's certificate supplies the public key that, together with the
                // own exchange key, rebuilds the wrapping key.
                byte[] recepientPublicKey = GetPublicKeyBLOB(provRecipient, recepientCertificate);
                var decryptedSessionKeyAsHandle = DecryptSessionKey(provRecipient, recepientPublicKey, sessionKey);

                try {
                    decodedDocument = DecryptContent(decryptedSessionKeyAsHandle, encodedDocument);
                } finally {
                    // The unwrapped session key is destroyed right after use, before the provider
                    // context is released.
                    if (!MSCrypto.CryptDestroyKey(decryptedSessionKeyAsHandle)) {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
            } finally {
                // The context is released only when canRelease reported that the caller owns it.
                if (canRelease && !MSCrypto.CryptReleaseContext(provRecipient, 0)) {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            GC.KeepAlive(recepientCertificate);
            GC.KeepAlive(ownCertifucate);
        }

        /// <summary>
        /// Chiper Block Chaining не используется, поэтому IV не нуждается в сохранчении приватности
        /// </summary>
        public static readonly byte[] IV = new byte[] { 0x7b, 0x58, 0x16, 0x21, 0x41, 0x4d, 0x36, 0x5a };
        #endregion

        #region Set of static methods
        /// <summary>
        /// Получение сертификата из хранилища
        /// </summary>
        public static X509Certificate2 GetCertificateFromStorage(bool localMachineLevel, string storeName, X509FindType findOption, string searchValue) {
            // Opens the named store in the chosen location, read-only.
            X509Store store = new X509Store(storeName, localMachineLevel ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            try {
                store.Open(OpenFlags.ReadOnly);
                // validOnly is false, so expired or otherwise invalid certificates are also found.
                // When several match, the first in store order is returned.
                X509Certificate2Collection findedCertificates = store.Certificates.Find(findOption, searchValue, false);
                if (findedCertificates.Count == 0) throw new ENoCertificateFound($"Не найден сертификат. Контекст поиска: {searchValue}");
                return findedCertificates[0];
            } finally {
                store.Close();
            }
        }

        /// <summary>
        /// Получение сертификата из хранилища в локальном хранилище
        /// </summary>
        public static X509Certificate2 GetCertificateFromStorage(bool localMachineLevel, X509FindType findOption, string searchValue) {
            // Uses the "MY" store name in the chosen location.
            return GetCertificateFromStorage(localMachineLevel, "MY", findOption, searchValue);
        }

        /// <summary>
        /// Searches the current user's store first and falls back to the local machine. rootStorage
        /// is true only when the certificate was found at machine level; if that search also fails,
        /// its exception propagates.
        /// </summary>
        public static X509Certificate2 GetCertificateFromStorage(string storeName, X509FindType findOption, string searchValue, out bool rootStorage) {
            try {
                rootStorage = false;
                return GetCertificateFromStorage(false, storeName, findOption, searchValue);
            } catch (ENoCertificateFound) {
                rootStorage = true;
                return GetCertificateFromStorage(true, storeName, findOption, searchValue);
            }
        }

        public static X509Certificate2 GetCertificateFromStorage(X509FindType findOption, string searchValue, out bool rootStorage) {
            // Same two-location search, limited to the "MY" store name.
            return GetCertificateFromStorage("MY", findOption, searchValue, out rootStorage);
        }

        #endregion
    }
}
