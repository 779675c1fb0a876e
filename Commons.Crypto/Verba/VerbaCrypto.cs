/*
 * Wraps a native encryption, signing and imitation-check API (VerbaAPI) in a disposable object.
 * The constructor opens an encryption session and then a signing session, and Dispose closes them
 * in the same order. Native status codes are passed to CheckLastError, which turns any nonzero
 * code into a VerbaException. Recipient public keys are read by ExtractKey into 304-byte arrays,
 * copied into unmanaged blocks for the multi-key calls, and freed in finally blocks. Native
 * functions that return arrays hand back a pointer and a count; the methods read them with
 * PtrToStructure and release them with VerbaAPI.FreeMemory.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace Commons.Crypto.Verba
{
    /// <summary>
    /// An instance stands for one pair of native sessions (encryption and signing), open from a
    /// successful constructor until Dispose or the finalizer closes them.
    /// </summary>
    public sealed class VerbaCrypto : IDisposable
    {
        /// <summary>
        /// Becomes true only after both CryptoDone and SignDone have returned zero, so a later
        /// Dispose or the finalizer does not close the sessions a second time.
        /// </summary>
        private bool disposedValue = false;        // To detect redundant calls

        /// <summary>
        /// Both init calls receive the same two paths. The instance is usable only if both return
        /// zero; otherwise the constructor throws a VerbaException.
        /// </summary>
        public VerbaCrypto(string PathToSecretKeys, string PathToBase)
        {
            // Encryption is initialised before signing; if SignInit fails the constructor throws
            // after CryptoInit already succeeded, and no instance exists to call CryptoDone.
            // Until both succeed the finalizer is off: a refused instance must not end the session.
            GC.SuppressFinalize(this);
            CheckLastError(VerbaAPI.CryptoInit(PathToSecretKeys, PathToBase));
            CheckLastError(VerbaAPI.SignInit(PathToSecretKeys, PathToBase));
            GC.ReRegisterForFinalize(this);
        }

        /// <summary>
        /// Zero means success. Any other value, including codes from calls that are not status
        /// checks in the usual sense, is thrown as a VerbaException carrying that code.
        /// </summary>
        public static void CheckLastError(ushort Result)
        {
            if (Result != 0)
                throw new VerbaException(Result);
        }
        
        /// <summary>
        /// The native call fills a fresh 304-byte array with the public key found under OpenKeyID
        /// in KeyBaseDir. The whole array is returned, and the multi-key methods copy exactly 304
        /// bytes from it, so the two sizes must stay equal.
        /// </summary>
        public byte[] ExtractKey(string KeyBaseDir, string OpenKeyID)
        {
            var openKeyBuf = new byte[304]; // размер буфера для открытого ключа
            CheckLastError(VerbaAPI.ExtractKey(KeyBaseDir, OpenKeyID, openKeyBuf));

            return openKeyBuf;
        }

        /// <summary>
        /// The builder capacity is 11 for the encryption key and 13 for the signing key, and the
        /// mode is sent as 'E' or 'S'. EncryptFile, EncryptBuffer and CopyKeysToHDD use the
        /// encryption ID as their default sender or serial; AddKeyToDictionary and
        /// SignDocumentSeparate take it as their default for the chosen mode.
        /// </summary>
        public String GetCurrID(Boolean ForEncription)
        {
            StringBuilder keyIdSourceBuf = new StringBuilder(ForEncription ? 11 : 13);
            CheckLastError(VerbaAPI.GetCurrID(keyIdSourceBuf, ForEncription ? 'E' : 'S')); // ID текущего открытого ключа для шифрования
            return keyIdSourceBuf.ToString();
        }
    
        /// <summary>
        /// Same shape as GetCurrID but calls GetFlopID, returning the ID string that the native
        /// call writes into the builder.
        /// </summary>
        public String GetKeyFromFlop(Boolean ForEncription)
        {
            StringBuilder keyIdSourceBuf = new StringBuilder(ForEncription ? 11 : 13);
            CheckLastError(VerbaAPI.GetFlopID(keyIdSourceBuf, ForEncription ? 'E' : 'S')); // ID открытого ключа который был последним введён
            return keyIdSourceBuf.ToString();
        }

        /// <summary>
        /// Reads the key ID from the device named KeyDeviceName, with the same capacity and mode
        /// rules as GetCurrID.
        /// </summary>
        public String GetKeyID(String KeyDeviceName, Boolean ForEncription)
        {
            StringBuilder keyIdSourceBuf = new StringBuilder(ForEncription ? 11 : 13);
            CheckLastError(VerbaAPI.GetKeyID(KeyDeviceName, keyIdSourceBuf, ForEncription ? 'E' : 'S')); // ID ключа на диске
            return keyIdSourceBuf.ToString();
        }

        /// <summary>
        /// Forwards all arguments to the native call, with ForEncription mapped to 'E' or 'S'.
        /// </summary>
        public void SignSpr(string OpenkeyBasePath, string OpenKeySerial, string PrivateKeyID, Boolean ForEncription)
        {
            CheckLastError(VerbaAPI.SignSpr(OpenkeyBasePath, OpenKeySerial, PrivateKeyID, ForEncription ? 'E' : 'S'));
        }

        /// <summary>
        /// Resolves the sender ID, extracts one public key per entry of OpenKeyIDs into its own
        /// 304-byte unmanaged block, passes the array of pointers to EnCryptFileEx, and frees every
        /// block whether or not encryption succeeds. An empty OpenKeyIDs passes zero keys and
        /// allocates nothing.
        /// </summary>
        public void EncryptFile(String FileInName, String FileOutName, string BasePathToOpenKey, string[] OpenKeyIDs, String SenderKeyID = null)
        {
            // Only null selects the current encryption key; an empty string is passed to the
            // native call unchanged.
            if (SenderKeyID == null)
                SenderKeyID = GetCurrID(true);
            
            // A new IntPtr array holds IntPtr.Zero in every slot, which is why the finally loop
            // can free all slots after a partial failure.
            IntPtr[] openKeys = new IntPtr[OpenKeyIDs.Length];
            try
            {
                // If ExtractKey throws partway through, the blocks already allocated are freed
                // below; the rest are still zero, which FreeHGlobal ignores.
                for (int i = 0; i < OpenKeyIDs.Length; i++)
                {
                    var openKeyBuf = ExtractKey(BasePathToOpenKey, OpenKeyIDs[i]);
                    openKeys[i] = Marshal.AllocHGlobal(304);
                    Marshal.Copy(openKeyBuf, 0, openKeys[i], 304);
                }
                // Convert.ToUInt16 throws OverflowException for more than 65535 recipients. That
                // happens after the blocks are allocated, and the finally loop still frees them.
                CheckLastError(VerbaAPI.EnCryptFileEx(FileInName, FileOutName, SenderKeyID, openKeys, Convert.ToUInt16(OpenKeyIDs.Length), 0));
            }
            finally
            {
                foreach (var openKey in openKeys)
                    Marshal.FreeHGlobal(openKey);
            }
        }
        
        /// <summary>
        /// Prepares the recipients' keys the same way EncryptFile does, but encrypts Buffer in
        /// memory into a preallocated output array, which is returned at its allocated length.
        /// </summary>
        public byte[] EncryptBuffer(byte[] Buffer, string BasePathToOpenKey, string[] OpenKeyIDs, String SenderKeyID = null)
        {
            uint bufInOutSize = Convert.ToUInt32(Buffer.Length);                      // длина буфера
            // The output array is the input length plus one MEM_TITLE_LEN plus one KEY_IN_FILE_LEN
            // per recipient. For example, 100 bytes sent to 2 recipients gives 100 + MEM_TITLE_LEN
            // + 2 × KEY_IN_FILE_LEN.
            byte[] encryptedBuffer = new byte[bufInOutSize + VerbaAPI.MEM_TITLE_LEN + (VerbaAPI.KEY_IN_FILE_LEN * OpenKeyIDs.Length)]; // индекс + кол-во ключей2 * (размер буфера c заголовком)
            
            if (SenderKeyID == null)
                SenderKeyID = GetCurrID(true);
            
            IntPtr[] openKeys = new IntPtr[OpenKeyIDs.Length];
            try
            {
                for (int i = 0; i < OpenKeyIDs.Length; i++)
                {
                    var openKeyBuf = ExtractKey(BasePathToOpenKey, OpenKeyIDs[i]);
                    openKeys[i] = Marshal.AllocHGlobal(304);
                    Marshal.Copy(openKeyBuf, 0, openKeys[i], 304);
                }
            
                // Buffer is the plain input and encryptedBuffer receives the result. bufInOutSize
                // enters as the plain length.
                CheckLastError(VerbaAPI.EnCryptMemEx(Buffer, ref bufInOutSize, encryptedBuffer, SenderKeyID, openKeys, Convert.ToUInt16(OpenKeyIDs.Length), 0));
                return encryptedBuffer;
            }
            finally
            {
                foreach (var openKey in openKeys)
                    Marshal.FreeHGlobal(openKey);
            }
        }

        /// <summary>
        /// The default KeyID is an empty string, which is passed to the native call unchanged.
        /// </summary>
        public void InitKey(String KeyDevice, String KeyID = "")
        {
            CheckLastError(VerbaAPI.InitKey(KeyDevice, KeyID)); // KeyID может быть равен NULL
        }
        
        /// <summary>
        /// Gives the native call a fixed 16-slot array and receives the number of filled entries in
        /// KeyFoundNumber, then returns only those entries. A reported count above 16 would make
        /// Array.Copy throw an ArgumentException, so the native count must stay within 16.
        /// </summary>
        public USR_KEYS_INFO[] GetDrvInfo()
        {
            USR_KEYS_INFO[] keysInfos = new USR_KEYS_INFO[16];
            uint KeyFoundNumber=0;
            
            CheckLastError(VerbaAPI.GetDrvInfo(keysInfos, ref KeyFoundNumber));
            USR_KEYS_INFO[] keysInfoTrimmed = new USR_KEYS_INFO[KeyFoundNumber];

            Array.Copy(keysInfos, keysInfoTrimmed, (int)KeyFoundNumber);
            return keysInfoTrimmed;
        }

        /// <summary>
        /// Reads the sender's key ID from an encrypted file into an 11-character builder, the same
        /// capacity GetCurrID uses for encryption IDs. DecryptFile relies on this to choose which
        /// public key to extract.
        /// </summary>
        public string GetFileSenderID(String EncriptedFileName)
        {
            StringBuilder senderKeyIdBuf = new StringBuilder(11);
            CheckLastError(VerbaAPI.GetFileSenderID(EncriptedFileName, senderKeyIdBuf));
            return senderKeyIdBuf.ToString();
        }

        /// <summary>
        /// The native call allocates an array of shorts and reports its length in KeyCount. The
        /// values are copied into a managed array, and the native memory is released in the finally
        /// block even if the copy fails. A count of zero gives an empty array. The key series text
        /// comes back through the builder.
        /// </summary>
        public short[] GetCryptKeysF(String EncrypedFileName, out string KeySeries)
        {
            short[] keys = null;
                
            StringBuilder KeyIDBuff = new StringBuilder();
            ushort KeyCount = 0;
            var PKeys = IntPtr.Zero;
            CheckLastError(VerbaAPI.GetCryptKeysF(EncrypedFileName, ref KeyCount, ref PKeys, KeyIDBuff));
            try
            {
                keys = new short[KeyCount];
                Marshal.Copy(PKeys, keys, 0, KeyCount);
            }
            finally
            {
                VerbaAPI.FreeMemory(PKeys);
            }

            KeySeries = KeyIDBuff.ToString();
            
            return keys;
        }

        /// <summary>
        /// Same steps as GetCryptKeysF, but reads the key list from an encrypted buffer, passing
        /// its length as a uint.
        /// </summary>
        public short[] GetCryptKeysM(byte[] EncrypedBuf, out String KeySeries)
        {
            short[] keys = null;
            
            StringBuilder KeyIDBuff = new StringBuilder();
            ushort KeyCount = 0;
            var PKeys = IntPtr.Zero;

            uint EncryptBufSize = Convert.ToUInt32(EncrypedBuf.Length);
            CheckLastError(VerbaAPI.GetCryptKeysM(EncrypedBuf, EncryptBufSize, ref KeyCount, ref PKeys, KeyIDBuff));
            try
            {
                keys = new short[KeyCount];
                Marshal.Copy(PKeys, keys, 0, KeyCount);
            }
            finally
            {
                VerbaAPI.FreeMemory(PKeys);
            }

            KeySeries = KeyIDBuff.ToString();
            
            return keys;
        }

        /// <summary>
        /// Calls ResetKeyEx for the given ID with its flag set to true.
        /// </summary>
        public void ResetKey(String KeyID)
        {
            CheckLastError(VerbaAPI.ResetKeyEx(KeyID, true));
        }

        /// <summary>
        /// Decryption needs the sender's public key. The method first reads the sender ID from the
        /// encrypted file, then extracts that key from BasePathToOpenKey, then decrypts for
        /// AbonentID into DecryptedFile. Each step depends on the one before it.
        /// </summary>
        public void DecryptFile(String EncryptedFile, String DecryptedFile, String AbonentID, String BasePathToOpenKey)
        {
            var senderID = GetFileSenderID(EncryptedFile); // берём ID отправителя
            var openKeyBuf = ExtractKey(BasePathToOpenKey, senderID);

            CheckLastError(VerbaAPI.DeCryptFileEx(EncryptedFile, DecryptedFile, AbonentID, openKeyBuf));
        }

        public byte[] DecryptBuffer(byte[] EncryptedBuf, String AbonentID, String BasePathToOpenKey)
        {
            // The sender's public key is needed to decrypt, so the sender ID is first read from
            // the buffer, as DecryptFile does.
            var openKeyBuf = ExtractKey(BasePathToOpenKey, GetMemSenderID(EncryptedBuf)); // берём открытый ключ отправителя
            
            // InOutSize enters as the encrypted length and comes back as the decrypted length.
            uint InOutSize = Convert.ToUInt32(EncryptedBuf.Length);
            CheckLastError(VerbaAPI.DeCryptMemEx(EncryptedBuf, ref InOutSize, AbonentID, openKeyBuf));

            // The result is read from the start of EncryptedBuf itself, so the caller's array
            // serves as the work buffer. For example, if 500 encrypted bytes yield 300 plain
            // bytes, the first 300 bytes of EncryptedBuf are returned.
            var buff = new byte[InOutSize];
            Array.Copy(EncryptedBuf, 0, buff, 0, InOutSize);
            return buff;
        }

        /// <summary>
        /// Reads the sender's key ID from an encrypted buffer. The builder has default capacity and
        /// the native call fills it.
        /// </summary>
        public String GetMemSenderID(byte[] EncryptedBuf)
        {
            StringBuilder AbonentIDBuff = new StringBuilder();
            CheckLastError(VerbaAPI.GetMemSenderID(EncryptedBuf, Convert.ToUInt32(EncryptedBuf.Length), AbonentIDBuff));
            return AbonentIDBuff.ToString();
        }

        /// <summary>
        /// Computes an imitation value over the file with the given sender and receiver key numbers
        /// and the sender's key series, and returns the uint the native call writes.
        /// </summary>
        public uint ImitoFile(String FileName, ushort SenderKeyNum, ushort ReceiverKeyNum, String SenderKeySeries)
        {
            uint ImitoHash = 0;
            CheckLastError(VerbaAPI.ImitoFile(FileName, SenderKeyNum, ReceiverKeyNum, ref ImitoHash, SenderKeySeries));

            return ImitoHash;
        }

        /// <summary>
        /// Only a null KeySerial falls back to the current encryption key ID. keyCount starts at 2
        /// and is passed by reference together with a zero pointer.
        /// </summary>
        public void CopyKeysToHDD(String PathToKeySet, String PathToDestKeys, String KeySerial = null)
        {
            if (KeySerial == null)
                KeySerial = GetCurrID(true);
            
            var keyCount = 2;
            CheckLastError(VerbaAPI.verba_key_set(PathToKeySet, IntPtr.Zero, ref keyCount, PathToDestKeys, KeySerial));
        }

        /// <summary>
        /// When KeyBuff is null, 32 random bytes from Rndm become the key and are handed back
        /// through ref, so the caller can use the same key again later. A non-null KeyBuff is used
        /// as given, whatever its length.
        /// </summary>
        public uint ImitoFileOnPassword(String FileName, ref byte[] KeyBuff)
        {
            uint ImitoHash = 0;
            
            if (KeyBuff == null)
            {
                KeyBuff = new byte[32];
                CheckLastError(VerbaAPI.Rndm(KeyBuff, 32));
            }
            
            CheckLastError(VerbaAPI.ImitoFileOnPassword (FileName, KeyBuff, ref ImitoHash));

            return ImitoHash;
        }
        
        
        /// <summary>
        /// A null KeyIdentifier is passed to the native call unchanged.
        /// </summary>
        public uint ImitoFileOnGK(String FileName, String KeyIdentifier = null)
        {
            uint ImitoHash = 0;
            
            CheckLastError(VerbaAPI.ImitoFileOnGK(FileName, KeyIdentifier, ref ImitoHash));

            return ImitoHash;
        }

        /// <summary>
        /// Same key rule as ImitoFileOnPassword, applied to a memory buffer whose length goes to
        /// the native call as an int.
        /// </summary>
        public uint ImitoMemOnPassword(byte[] Buffer, ref byte[] KeyBuff)
        {
            uint ImitoHash = 0;
            
            if (KeyBuff == null)
            {
                KeyBuff = new byte[32];
                CheckLastError(VerbaAPI.Rndm(KeyBuff, 32));
            }
            
            CheckLastError(VerbaAPI.ImitoMemOnPassword(Buffer, Buffer.Length, KeyBuff, ref ImitoHash));

            return ImitoHash;
        }
        
        /// <summary>
        /// Unlike ImitoFile, this passes ReceiverKeyNum to the native call before SenderKeyNum.
        /// </summary>
        public uint ImitoMem(byte[] Buffer, ushort SenderKeyNum, ushort ReceiverKeyNum, String SenderKeySeries)
        {
            uint ImitoHash = 0;
            
            CheckLastError(VerbaAPI.ImitoMem(Buffer, Buffer.Length, ReceiverKeyNum, SenderKeyNum, ref ImitoHash, SenderKeySeries));

            return ImitoHash;
        }


        /// <summary>
        /// The caller's KeyIdentifier seeds the builder, and whatever the native call leaves there
        /// is written back through ref. A null KeyIdentifier gives an empty builder, since the
        /// StringBuilder string constructor treats null as empty.
        /// </summary>
        public void SignFile(string SourceFileName, string DestFileName, ref String KeyIdentifier)
        {
            StringBuilder _KeyIdentifier = new StringBuilder(KeyIdentifier);

            CheckLastError(VerbaAPI.SignFile(SourceFileName, DestFileName, _KeyIdentifier));

            KeyIdentifier = _KeyIdentifier.ToString();
        }

        /// <summary>
        /// The signature goes to a separate file. The native call takes the key builder before the
        /// signature file name, and the key ID it leaves is written back through ref.
        /// </summary>
        public void SignFileSeparate(string SourceFileName, string SignatureFileName, ref String KeyIdentifier)
        {
            // The builder starts empty, with room for a signature key ID, and the caller's ID is
            // appended once.
            StringBuilder _KeyIdentifier = new StringBuilder(13);
            // A null or empty caller ID leaves the builder empty.
            if (!String.IsNullOrEmpty(KeyIdentifier))
                _KeyIdentifier.Append(KeyIdentifier);
            
            CheckLastError(VerbaAPI.SignFileSeparate(SourceFileName, _KeyIdentifier, SignatureFileName));

            KeyIdentifier = _KeyIdentifier.ToString();
        }

        /// <summary>
        /// Returns one status entry per record the native call reports. The count is a byte, so
        /// there are at most 255 entries. The native array is walked entry by entry and released in
        /// the finally block.
        /// </summary>
        public tagCheck_Status[] check_file_sign(String SignedFileName)
        {
            tagCheck_Status[] CheckInfo;
            
            byte StatusCount = 0;
            IntPtr CheckInfoPointer = IntPtr.Zero; // Указатель на данные. Незабывать освобождать память с помощью функций FormPK.dll
            CheckLastError(VerbaAPI.check_file_sign(SignedFileName, ref StatusCount, ref CheckInfoPointer));
            
            try
            {
               CheckInfo = new tagCheck_Status[StatusCount];
               // The entries are read as contiguous structures: entry i starts at the base pointer
               // plus i times the marshalled size of tagCheck_Status. For example, with size S,
               // entry 2 is read at base + 2S.
               int structSize = Marshal.SizeOf(typeof(tagCheck_Status));
               IntPtr nextItemPointer = CheckInfoPointer;
               for (int i = 0; i < StatusCount; ++i)
               {
                   CheckInfo[i] = (tagCheck_Status) Marshal.PtrToStructure(nextItemPointer, typeof(tagCheck_Status));
                   nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
               }
            }
            finally
            {
                VerbaAPI.FreeMemory(CheckInfoPointer);
            }

            return CheckInfo;
        }

        /// <summary>
        /// Combines the key preparation from EncryptFile with the status walk from check_file_sign.
        /// The inner finally releases the native status array before the outer finally frees the
        /// key blocks, and both run if anything in between throws.
        /// </summary>
        public tagCheck_Status[] check_file_sign_ex(string SignedFileName, String BasePathToOpenKey, string[] OpenKeyIDs)
        {
            tagCheck_Status[] CheckInfo;

            IntPtr[] openKeys = new IntPtr[OpenKeyIDs.Length];
            try
            {
                for (int i = 0; i < OpenKeyIDs.Length; i++)
                {
                    var openKeyBuf = ExtractKey(BasePathToOpenKey, OpenKeyIDs[i]);
                    openKeys[i] = Marshal.AllocHGlobal(304);
                    Marshal.Copy(openKeyBuf, 0, openKeys[i], 304);
                }
            
                byte StatusCount = 0;
                IntPtr CheckInfoPointer = IntPtr.Zero; // Указатель на данные. Незабывать освобождать память с помощью функций FormPK.dll
                // Here the key count goes to the native call as a UInt32, so no 65535 limit
                // applies.
                CheckLastError(VerbaAPI.check_file_sign_ex(SignedFileName, openKeys, Convert.ToUInt32(OpenKeyIDs.Length), ref StatusCount, ref CheckInfoPointer));
            
                try
                {
                    CheckInfo = new tagCheck_Status[StatusCount];
                    int structSize = Marshal.SizeOf(typeof(tagCheck_Status));
                    IntPtr nextItemPointer = CheckInfoPointer;
                    for (int i = 0; i < StatusCount; ++i)
                    {
                        CheckInfo[i] = (tagCheck_Status) Marshal.PtrToStructure(nextItemPointer, typeof(tagCheck_Status));
                        nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
                    }
                }
                finally
                {
                    VerbaAPI.FreeMemory(CheckInfoPointer);
                }
            }
            finally
            {
                foreach (var openKey in openKeys)
                    Marshal.FreeHGlobal(openKey);
            }

            return CheckInfo;
        }
        
        /// <summary>
        /// Same pointer walk as check_file_sign, but over SIGN_INFO entries with a uint count.
        /// Convert.ToInt32 in the loop would throw OverflowException above int.MaxValue.
        /// </summary>
        public SIGN_INFO[] GetFileSignInfo(String SignedFileName)
        {
            SIGN_INFO[] signInfo;
            
            IntPtr pSignature = IntPtr.Zero; // Указатель на массив структур SIGN_INFO
            uint SignarureCount = 0; // Размер массива структур
            CheckLastError(VerbaAPI.GetFileSignInfo(SignedFileName, ref pSignature, ref SignarureCount));
            
            try
            {
                signInfo = new SIGN_INFO[SignarureCount];
                int structSize = Marshal.SizeOf(typeof(SIGN_INFO));
                IntPtr nextItemPointer = pSignature;
                for (int i = 0; i < Convert.ToInt32(SignarureCount); ++i)
                {
                    signInfo[i] = (SIGN_INFO) Marshal.PtrToStructure(nextItemPointer, typeof(SIGN_INFO));
                    nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
                }
            }
            finally
            {
                VerbaAPI.FreeMemory(pSignature);
            }
            
            return signInfo;
        }

        /// <summary>
        /// Same as GetFileSignInfo, but reads signature information from a byte array whose length
        /// is passed as a uint.
        /// </summary>
        public SIGN_INFO[] GetMemSignInfo(byte[] SignedMem)
        {
            SIGN_INFO[] signInfo;
            
            IntPtr Signature = IntPtr.Zero; // Указатель на массив структур SIGN_INFO
            uint SignarureCount = 0; // Размер массива структур
            CheckLastError(VerbaAPI.GetMemSignInfo(SignedMem, Convert.ToUInt32(SignedMem.Length), ref Signature, ref SignarureCount));
            
            try
            {
                signInfo = new SIGN_INFO[SignarureCount];
                int structSize = Marshal.SizeOf(typeof(SIGN_INFO));
                IntPtr nextItemPointer = Signature;
                for (int i = 0; i < Convert.ToInt32(SignarureCount); ++i)
                {
                    signInfo[i] = (SIGN_INFO) Marshal.PtrToStructure(nextItemPointer, typeof(SIGN_INFO));
                    nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
                }
            }
            finally
            {
                VerbaAPI.FreeMemory(Signature);
            }
            
            return signInfo;
        }

        /// <summary>
        /// Checks a file against a signature held in a separate file, which the native call takes
        /// as its last argument. The return inside try still runs the finally, so the native array
        /// is released before the result reaches the caller.
        /// </summary>
        public tagCheck_Status[] CheckFileSeparate(string SignedOrigFileName, string SignatureFileName)
        {
            tagCheck_Status[] CheckInfo;
            
            byte StatusCount = 0;
            IntPtr CheckInfoPointer = IntPtr.Zero; // Указатель на данные. Незабывать освобождать память с помощью функций FormPK.dll
            
            CheckLastError(VerbaAPI.CheckFileSeparate(SignedOrigFileName, ref StatusCount, ref CheckInfoPointer,
                SignatureFileName)); // само сообщение

            try
            {
                CheckInfo = new tagCheck_Status[StatusCount];
                IntPtr nextItemPointer = CheckInfoPointer;
                int structSize = Marshal.SizeOf(typeof(tagCheck_Status));
                for (int i = 0; i < StatusCount; ++i)
                {
                    CheckInfo[i] = (tagCheck_Status) Marshal.PtrToStructure(nextItemPointer, typeof(tagCheck_Status));
                    nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
                }
                return CheckInfo;
            }
            finally
            {
                VerbaAPI.FreeMemory(CheckInfoPointer);
            }
        }

        /// <summary>
        /// Builds a larger work buffer, copies the message to its start, and lets the native call
        /// sign it in place. The signed buffer is then trimmed to the reported size, and the
        /// signing key name is written back to the caller.
        /// </summary>
        public byte[] SignMemEx(byte[] Buffer, bool FirstSignature, ref String KeyName)
        {
            uint OutBufSize = Convert.ToUInt32(Buffer.Length); // на входе размер буфера с сообщением, на выходе - подписанного буфера
            StringBuilder keyNameBuf = new StringBuilder(KeyName); // на входе идентификатор ключа подписи, на выходе - ключа подписи
            
            // Выделяем буфер для подписанного сообщения. Размер заранее неизвестен. Я использую множители для вычисления размера буфера.
            // K - кол-во подписей в сообщении - FirstSignature ? 1 : 0
            // K*87 - размер заголовка подписи
            // Если необходимо переподписать сообщение, причем добавить еще подпись, то размер буфера на входе должен быть немного больше чем Buffer.Length + K*87 
            var signedBuffer = new byte[Buffer.Length + VerbaAPI.FILE_SIGN_LEN + (FirstSignature ? VerbaAPI.SIGN_TAIL_LEN : 0)];
            Array.Copy(Buffer, 0, signedBuffer, 0, Buffer.Length); // предыдущее значение сигнатуры копируем в начало буфера.
                
            // OutBufSize goes in as the message length and comes back as the signed length, to
            // which the array is cut.
            CheckLastError(VerbaAPI.SignMemEx(signedBuffer, ref OutBufSize, keyNameBuf));
            KeyName = keyNameBuf.ToString();
            Array.Resize(ref signedBuffer, (int)OutBufSize);
            return signedBuffer;
        }

        /// <summary>
        /// Verifies the signatures in an in-memory message. The pointer walk and release are the
        /// same as in check_file_sign.
        /// </summary>
        public tagCheck_Status[] check_mem_sign(byte[] Buffer)
        {
            tagCheck_Status[] CheckInfo; // тут сборка всех подписей в сообщении

            byte CheckCount = 0; // кол-во подписей
            IntPtr PStatus = IntPtr.Zero; // Указатель на данные. Незабывать освобождать память с помощью функций FormPK.dll

            CheckLastError(VerbaAPI.check_mem_sign(Buffer, Convert.ToUInt32(Buffer.Length), ref CheckCount, ref PStatus));

            try
            {
                CheckInfo = new tagCheck_Status[CheckCount];
                int structSize = Marshal.SizeOf(typeof(tagCheck_Status));
                IntPtr nextItemPointer = PStatus;
                for (int i = 0; i < CheckCount; ++i)
                {
                    CheckInfo[i] = (tagCheck_Status) Marshal.PtrToStructure(nextItemPointer, typeof(tagCheck_Status));
                    nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
                }
            }
            finally
            {
                VerbaAPI.FreeMemory(PStatus);
            }
                
            return CheckInfo;
        }

        /// <summary>
        /// Looks up dictionary entries for DictSerial and KeyIdentifier in the given mode. The
        /// returned tagSpr_List array, whose count is a ushort, is read with the same pointer walk
        /// and release used for status arrays.
        /// </summary>
        public tagSpr_List[] CheckSpr(String BaseDir, String DictSerial, String KeyIdentifier, bool ForEncription)
        {
            tagSpr_List[] ListItem;
            
            var PListItem = IntPtr.Zero;
            ushort Return_Length = 0; // * Размер возвращаемого разворачиваемого массива SprListSK (элементов)

            CheckLastError(VerbaAPI.CheckSpr(BaseDir, DictSerial, ref PListItem, ref Return_Length, KeyIdentifier, ForEncription ? 'E' : 'S'));
                                      

            try
            {
                IntPtr nextItemPointer = PListItem;
                ListItem = new tagSpr_List[Return_Length];
                int structSize = Marshal.SizeOf(typeof(tagSpr_List));
                for (int i = 0; i < Return_Length; ++i)
                {
                    ListItem[i] = (tagSpr_List) Marshal.PtrToStructure(nextItemPointer, typeof(tagSpr_List));
                    nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
                }
            }
            finally
            {
                VerbaAPI.FreeMemory(PListItem);
            }

            return ListItem;
        }

        /// <summary>
        /// The native call works on Buff with -1 as its last argument. InOutSize comes back as the
        /// remaining length, and that many bytes are copied from the start of Buff into the result.
        /// </summary>
        public byte[] RemoveSignMem(byte[] Buff)
        {
            uint InOutSize = Convert.ToUInt32(Buff.Length);
            CheckLastError(VerbaAPI.Del_Mem_Sign(Buff, ref InOutSize, -1));

            var buffWoSign = new byte[InOutSize];
            Array.Copy(Buff, 0, buffWoSign, 0, buffWoSign.Length);
            
            return buffWoSign;
        }
        
        /// <summary>
        /// Same steps as CheckSpr, but calls SprList, which takes no key identifier.
        /// </summary>
        public tagSpr_List[] ListKeysInDictionary(String BaseDir, String DictSerialNum, bool ForEncryption)
        {
            tagSpr_List[] ListItem;

            var PListItem = IntPtr.Zero;
            ushort Return_Length = 0; // * Размер возвращаемого разворачиваемого массива SprListSK (элементов)

            CheckLastError(VerbaAPI.SprList(BaseDir, DictSerialNum, ref PListItem, ref Return_Length, ForEncryption ? 'E' : 'S')); // Возвращает кол-во открытых ключей в словаре
                                                                  
            try
            {
                IntPtr nextItemPointer = PListItem;
                ListItem = new tagSpr_List[Return_Length];
                int structSize = Marshal.SizeOf(typeof(tagSpr_List));
                for (int i = 0; i < Return_Length; ++i)
                {
                    ListItem[i] = (tagSpr_List) Marshal.PtrToStructure(nextItemPointer, typeof(tagSpr_List));
                    nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
                }
            }
            finally
            {
                VerbaAPI.FreeMemory(PListItem);
            }

            return ListItem;
        }
        
        /// <summary>
        /// Unlike the null-only defaults elsewhere, both null and empty OwnKey fall back to the
        /// current key ID for the chosen mode.
        /// </summary>
        public void AddKeyToDictionary(String BaseDir, byte[] OpenKeyBuf, Boolean ForEncryption, String OwnKey = null)
        {
            var myKey = string.IsNullOrEmpty(OwnKey) ? GetCurrID(ForEncryption) : OwnKey;
            CheckLastError(VerbaAPI.AddOpenKey(BaseDir, OpenKeyBuf, myKey, ForEncryption ? 'E' : 'S'));
        }

        /// <summary>
        /// Signs DocumentIn into a fixed 98-byte array. Only a null KeySerial selects the current
        /// signing key ID. A reported size of exactly 98 returns that array itself; any smaller
        /// size returns a trimmed copy. The reported size must not exceed 98, or Array.Copy throws
        /// an ArgumentException.
        /// </summary>
        public byte[] SignDocumentSeparate(byte[] DocumentIn, String KeySerial)
        {
            var signature = new byte[98];
            uint signatureSize = 0;

            if (KeySerial == null)
                KeySerial = GetCurrID(false);

            CheckLastError(VerbaAPI.SignMemSeparateEx(DocumentIn, Convert.ToUInt32(DocumentIn.Length), ref signatureSize, KeySerial, signature));
            if (signatureSize != signature.Length)
            {
                var sSignature = new byte[signatureSize];
                Array.Copy(signature, 0, sSignature, 0, sSignature.Length);
                return sSignature;
            }

            return signature;
        }

        /// <summary>
        /// The document and its detached signature are separate arrays, and both lengths are passed
        /// as uint. Status entries are read and released as in check_file_sign.
        /// </summary>
        public tagCheck_Status[] VerifyDocumentSeparate(byte[] DocumentIn, byte[] SignatureIn)
        {
            tagCheck_Status[] CheckInfo;
            
            byte StatusCount = 0;
            IntPtr CheckInfoPointer = IntPtr.Zero; // Указатель на данные. Незабывать освобождать память с помощью функций FormPK.dll
            
            CheckLastError(VerbaAPI.CheckMemSeparate(DocumentIn, Convert.ToUInt32(DocumentIn.Length), 
                Convert.ToUInt32(SignatureIn.Length), ref StatusCount, ref CheckInfoPointer, SignatureIn)); // само сообщение

            try
            {
                CheckInfo = new tagCheck_Status[StatusCount];
                IntPtr nextItemPointer = CheckInfoPointer;
                int structSize = Marshal.SizeOf(typeof(tagCheck_Status));
                for (int i = 0; i < StatusCount; ++i)
                {
                    CheckInfo[i] = (tagCheck_Status) Marshal.PtrToStructure(nextItemPointer, typeof(tagCheck_Status));
                    nextItemPointer = IntPtr.Add(nextItemPointer, structSize);
                }
            }
            finally
            {
                VerbaAPI.FreeMemory(CheckInfoPointer);
            }
            
            return CheckInfo;
        }

        /// <summary>
        /// Closes encryption and then signing, the same order in which the constructor opened them.
        /// The disposing flag does not change what runs.
        /// </summary>
        private void Dispose(bool disposing) {
            if (!disposedValue)
            {
                // If CryptoDone fails, the exception skips SignDone and disposedValue stays false,
                // so a later call retries both. The finalizer does not let the exception out.
                CheckLastError(VerbaAPI.CryptoDone());
                CheckLastError(VerbaAPI.SignDone());
                // Set only after both close calls succeed, so the sessions are never marked closed
                // while one is still open.
                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs only for an instance whose constructor completed (re-registered for finalization)
        /// and that was never disposed successfully.
        /// </summary>
        ~VerbaCrypto() {
            // An exception on the finalizer thread would end the process.
            try { Dispose(false); } catch (VerbaException) { }
        }
        
        /// <summary>
        /// If Dispose(true) throws, SuppressFinalize is not reached, so the finalizer can still
        /// attempt to close the sessions later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
