namespace Commons.Crypto.MSCryptoAPI {
	/// <summary>
	/// Holds only compile-time constants, so C# copies each value into every assembly that uses it.
	/// After changing a value here, rebuild every caller, or it keeps the old number.
	/// </summary>
	public class CryptoProAPI {
		//* Криптопровайдер по умолчанию
		public const string CP_DEF_PROV_A = "Crypto-Pro Cryptographic Service Provider";
		public const string CP_DEF_PROV_W = "Crypto-Pro Cryptographic Service Provider";
		/// <summary>
		/// The A, W and plain forms hold the same text. The name must match the registered provider
		/// name exactly, or acquiring a context fails.
		/// </summary>
		public const string CP_DEF_PROV = "Crypto-Pro Cryptographic Service Provider";
		//* Провайдер - по ГОСТ 34.10 - 94 и ГОСТ 28147 - 89
		public const string CP_GR3410_94_PROV_A = "Crypto-Pro GOST R 34.10-94 Cryptographic Service Provider";
		public const string CP_GR3410_94_PROV_W = "Crypto-Pro GOST R 34.10-94 Cryptographic Service Provider";
		public const string CP_GR3410_94_PROV = "Crypto-Pro GOST R 34.10-94 Cryptographic Service Provider";
		//* Провайдер - по ГОСТ Р 34.10 - 2001 (EL_GAMMAL) и ГОСТ 28147 - 89
		public const string CP_GR3410_2001_PROV_A = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
		public const string CP_GR3410_2001_PROV_W = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
		public const string CP_GR3410_2012_PROV_A = "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider";
		public const string CP_GR3410_2012_STRONG_PROV_A = "Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider";
		public const string CP_GR3410_2001_PROV = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
		//* Типы провайдеров
		public const int PROV_GOST_DH = 0x2;
		public const int PROV_GOST_94_DH = 0x47;
		public const int PROV_GOST_2001_DH = 0x4B;
		/// <summary>
		/// Provider types go to the context-acquire call next to a matching provider name. A type
		/// that does not fit the name is not found.
		/// </summary>
		public const int PROV_GOST_2012_256 = 0x50;
		public const int PROV_GOST_2012_512 = 0x51;
		//* Константа флага CPGenKey для создания ключей
		public const int CRYPT_GENERAL = 0x4000;
		//* Идентификатор пары по умолчанию
		public const int USERKEY_KEYEXCHANGE = 0x1;
		public const int USERKEY_SIGNATURE = 0x2;
		public const int USERKEY_SIMMERYMASTERKEY = 0x1B;
		//* Тип алгоритма
		public const int ALG_TYPE_GR3410 = (7 << 9);
		//* Алгоритм хэширования по умолчанию
		public const int ALG_SID_GR3411 = 30;
		//* Алгоритм шифрования по умолчанию
		public const int ALG_SID_G28147 = 30;
		//* Алгоритм экспортирования ключа по умолчанию
		public const int ALG_SID_PRODIVERS = 38;
		//* Алгоритм экспортирования ключа на ключе дивесификации по умолчанию
		public const int ALG_SID_RIC1DIVERS = 40;
		//* Алгоритм экспортирования ключа
		public const int ALG_SID_PRO_EXP = 31;
		//* Алгоритм простого экспортирования ключа
		public const int ALG_SID_SIMPLE_EXP = 32;
		//* Алгоритм цифровой подписи по умолчанию
		public const int ALG_SID_GR3410 = 30;
		//* Алгоритм формирования имитовставки
		public const int ALG_SID_G28147_MAC = 31;
		//* Алгоритмы согласования ключей по умолчанию
		public const int ALG_SID_DH_EX_SF = 30;
		public const int ALG_SID_DH_EX_EPHEM = 31;
		/* CSP-specific algo types */
		public const int ALG_SID_PRO_AGREEDKEY_DH = 33;
		public const int ALG_SID_PRO_SIMMETRYKEY = 34;
		//* Алгоритм ЭЦП для кривых ГОСТР34.10-2001
		public const int ALG_SID_GR3410EL = 35;
		//* Алгоритмы согласования ключей для кривых ГОСТР34.10-2001
		public const int ALG_SID_DH_EL_SF = 36;
		public const int ALG_SID_DH_EL_EPHEM = 37;
		//* Идентификаторы алгоритмов по умолчанию
		public const int CALG_GR3411 = (0x8000 | ALG_SID_GR3411);
		/// <summary>
		/// 0x8000 | 33 gives 0x8021, and the 512-bit form below gives 0x8022.
		/// </summary>
		public const int CALG_GR3411_2012_256 = (0x8000 | 33);
		public const int CALG_GR3411_2012_512 = (0x8000 | 34);
		/// <summary>
		/// 0x8000 | 31 gives 0x801F. The MAC and IMIT names hold this same value.
		/// </summary>
		public const int CALG_G28147_MAC = (0x8000 | ALG_SID_G28147_MAC);
		public const int CALG_G28147_IMIT = (0x8000 | ALG_SID_G28147_MAC);
		/// <summary>
		/// 0x2000 | 0xE00 | 30 gives 0x2E1E. The signature class plus the ALG_TYPE_GR3410 field
		/// share sub-id 30 with the hash and cipher, so only the high bits tell them apart.
		/// </summary>
		public const int CALG_GR3410 = (0x2000 | ALG_TYPE_GR3410 | ALG_SID_GR3410);
		/// <summary>
		/// Sub-id 35 gives 0x2E23.
		/// </summary>
		public const int CALG_GR3410EL = (0x2000 | ALG_TYPE_GR3410 | ALG_SID_GR3410EL);
		/// <summary>
		/// 0x6000 | 0x600 | 30 gives 0x661E. CALG_SIMMETRYKEY below has the same value, so a switch
		/// cannot have case labels for both.
		/// </summary>
		public const int CALG_G28147 = (0x6000 | 0x600 | ALG_SID_G28147);
		/// <summary>
		/// 0xA000 | 0xA00 | 30 gives 0xAA1E, and the ephemeral form gives 0xAA1F. CALG_DH_EX is the
		/// same value as this.
		/// </summary>
		public const int CALG_DH_EX_SF = (0xA000 | 0xA00 | ALG_SID_DH_EX_SF);
		public const int CALG_DH_EX_EPHEM = (0xA000 | 0xA00 | ALG_SID_DH_EX_EPHEM);
		public const int CALG_DH_EX = (CALG_DH_EX_SF);
		/// <summary>
		/// Sub-ids 36 and 37 give 0xAA24 and 0xAA25.
		/// </summary>
		public const int CALG_DH_EL_SF = (0xA000 | 0xA00 | ALG_SID_DH_EL_SF);
		public const int CALG_DH_EL_EPHEM = (0xA000 | 0xA00 | ALG_SID_DH_EL_EPHEM);
		//* Алгоритм выработки ключа согласования
		public const int CALG_PRO_AGREEDKEY_DH = (0xA000 | 0x600 | ALG_SID_PRO_AGREEDKEY_DH);
		//* Cтандартные алгоритмы экспортирования
		public const int CALG_PRO_EXPORT = (0x6000 | 0x600 | ALG_SID_PRO_EXP);
		public const int CALG_SIMPLE_EXPORT = (0x6000 | 0x600 | ALG_SID_SIMPLE_EXP);
		//* Симметричный ключ на ключе дивесификации KEK2.1 для Крипто-Про 2.0, 2.2
		public const int CALG_SIMMETRYKEY = (0x6000 | 0x600 | ALG_SID_G28147);
		//* Алгоритмы, используемые протоколом TLS1
		public const int CALG_TLS1_MASTER_HASH = (0x8000 | 32);
		/// <summary>
		/// 0x6000 | 0xC00 | 3 gives 0x6C03, and the encryption key with sub-id 7 gives 0x6C07.
		/// </summary>
		public const int CALG_TLS1_MAC_KEY = (0x6000 | 0xC00 | 3);
		public const int CALG_TLS1_ENC_KEY = (0x6000 | 0xC00 | 7);
		//* Алгоритмы дивесификации ключей
		public const int CALG_PRO_DIVERS = (0x6000 | 0x600 | ALG_SID_PRODIVERS);
		public const int CALG_RIC_DIVERS = (0x6000 | 0x600 | ALG_SID_RIC1DIVERS);
		public const int CALG_OSCAR_DIVERS = (0x6000 | 0x600 | ALG_SID_RIC1DIVERS);
		//* Тип параметра CPGetAlgParamUI
		public const int CRYPT_ALG_PARAM_OID_GROUP_ID = 20;
		//* Значение флагов колирования ключа на ключе дивесификации
		public const int CRYPT_PROMIX_MODE = 1;
		public const int CRYPT_SIMPLEMIX_MODE = 0;
		//* Константы для testflag
		public const int CRYPT_HASH_IPAD = 0x00010000;
		public const int CRYPT_HASH_OPAD = 0x00020000;
		//* Структура ключа CryptImportKey
		public const int DIVERSKEYBLOB = 0x70;
		//* Дополнительные параметры CSP
		public const int PP_LAST_ERROR = 90; // last error code
		public const int PP_ENUMOIDS_EX = 91; // get CSP OIDs
		public const int PP_HASHOID = 92; // set hash OID
		public const int PP_CIPHEROID = 93; // set cipher OID
		public const int PP_SIGNATUREOID = 94; // set signature OID
		public const int PP_DHOID = 95; // set DH OID 
		public const int PP_BIO_STATISTICA_LEN = 97; // set biomedical statistica length
		public const int PP_REBOOT = 98; // reboot after HToken initialisation
		public const int PP_ANSILASTERROR = 99; // get ANSI last error string
		public const int PP_RANDOM = 100; // get container random
		public const int PP_DRVCONTAINER = 101; // get real container name
		public const int PP_MUTEX_ARG = 102; // Get mutex argument - window handle
		public const int PP_ENUM_HASHOID = 103; // enum HASH OIDs
		public const int PP_ENUM_CIPHEROID = 104; // enum Cipher OIDs
		public const int PP_ENUM_SIGNATUREOID = 105; // enum Signature OIDs
		public const int PP_ENUM_DHOID = 106; // enum DH OIDs
		public const int PP_ENCRYPTION_CONTAINER = 107; // get key encryption container param
		public const int PP_SET_PIN = 107; // set new card holder pin for removable media
		public const int PP_CHANGE_PIN = 108; // change card holder pin for token or mode 
		public const int PP_HCRYPTPROV = 109; // handle for driver session (card)
		public const int PP_SELECT_CONTAINER = 110; // Container selection or CspSellCont utility invocation
		public const int PP_FQCN = 111; // Get Fully Qualified Container Name
		public const int PP_CHECKPUBLIC = 112; // Check public key
		public const int PP_ADMIN_CHECKPUBLIC = 113; // Check public key dealer (no processor check)
		public const int PP_VERSION_TIMESTAMP = 114; // Get 'Timestamp' and 'Built' flags
		//* Флаги для значения дополнительного параметра PP_FQCN
		public const int CRYPT_FQCN = 0x00000010;
		public const int CRYPT_UNIQUE = 0x8;
		//* Флаги для значения дополнительного PP_VERSION_TIMESTAMP
		public const int CRYPT_VERSION_BUILD = 0x00000020;
		/// <summary>
		/// A four-bit mask, 0xF00. Shift right by 8 to read a level from 0 to 15.
		/// </summary>
		public const int CRYPT_VERSION_INFORMATION_LEVELS = 0x00000f00;
		/* Hash parameters */
		public const int HP_HASHVAL = 0x0002; // hash value
		public const int HP_HASHSTARTVECT = 8; // Init CSP internal hash state param
		public const int HP_HASHCOPYVAL = 9; // Get CSP internal hash state copy param 
		public const int HP_OID = 10; /* set hash OID alternative method */
		public const int HP_OPEN = 11; // Set internal hash context or
		public const uint KP_SV = 0x00000001; // update mac settings
		/* Key parameters */
		public const uint KP_MIXMODE = 101; // set key param methods
		public const uint KP_OID = 102;
		public const uint KP_HASHOID = 103;
		public const uint KP_CIPHEROID = 104;
		public const uint KP_SIGNATUREOID = 105;
		public const uint KP_DHOID = 106;
		//* Константы ошибок Self-тестов
		public const int GPE_FAIL_TESTBUFFER = 0x0301; /* Failed to allocate buffer (Heap)  */
		public const int GPE_FAIL_STATBUFFER = 0x0401; /* Failed to allocate buffer (Stack) */
		public const int GPE_DIFERENT_PARAMETERS = 0x0501; /* Diff mode of archiving and checking  */
		public const int GPE_CORRUPT_KEYCONTEXT = 0x0102; /* Incorrectly CSP key context       */
		public const int GPE_CHECKPROC_GAMMING_OFB = 0x0402; /* Integrity of cipher procedure     */
		public const int GPE_CHECKPROC_ENCRYPT_CFB = 0x0502; /* Integrity of crypto procedure     */
		public const int GPE_CHECKCARRIER = 0x805;  /* Self check right on CD does not possible */
		public const int GPE_CORRUPT_KEYPAIR_INFO = 0x0104; /* KK CSP Corrupt Information        */
		public const int GPE_CHECKPROC_TESTFAIL = 0x0704; /* Integrity Of General Procedure Test */
		public const int GPE_RANDOMFAIL = 0x0604; /* Random Generator Test             */
		//* CSP OIDs
		public const string szOID_CP_GOST = "1.2.643.2.2";
		public const string szOID_CP_GOST_R3411 = "1.2.643.2.2.9";

		public const string szOID_CP_GOST_R3411_12_256 = "1.2.643.7.1.1.2.2";
		public const string szOID_CP_GOST_R3411_12_512 = "1.2.643.7.1.1.2.3";

		public const string szOID_CP_GOST_R3410 = "1.2.643.2.2.20";

		public const string szOID_CP_GOST_R3410_12_256 = "1.2.643.7.1.1.1.1";
		public const string szOID_CP_GOST_R3411_12_256_R3410 = "1.2.643.7.1.1.3.2";

		public const string szOID_CP_GOST_R3410_12_512 = "1.2.643.7.1.1.1.2";
		public const string szOID_CP_GOST_R3411_12_512_R3410 = "1.2.643.7.1.1.3.3";

		public const string szOID_CP_GOST_28147 = "1.2.643.2.2.21";
		public const string szOID_CP_GOST_R3410EL = "1.2.643.2.2.19";
		public const string szOID_CP_DH_EX = "1.2.643.2.2.99";
		public const string szOID_CP_DH_EL = "1.2.643.2.2.98";
		public const string szOID_CP_GOST_R3411_R3410 = "1.2.643.2.2.4";
		public const string szOID_CP_GOST_R3411_R3410EL = "1.2.643.2.2.3";
		//* Интерпретация OID в поле EKU 
		public const string szOID_KP_TLS_PROXY = "1.2.643.2.2.34.1";  //* TLS Proxy Server
		public const string szOID_KP_RA_CLIENT_AUTH = "1.2.643.2.2.34.2";   //* RA Client Authentication
		public const string szOID_KP_WEB_CONTENT_SIGNING = "1.2.643.2.2.34.3";  //* CRL Web Signing
		public const string szOID_KP_RA_ADMINISTRATOR = "1.2.643.2.2.34.4";  //* RA Administrator
		public const string szOID_KP_RA_OPERATOR = "1.2.643.2.2.34.5";  //* RA Operator
		//* HASH OIDs
		public const string OID_HashTest = "1.2.643.2.2.30.0";
		public const string OID_HashVerbaO = "1.2.643.2.2.30.1";
		public const string OID_HashVar_1 = "1.2.643.2.2.30.2";
		public const string OID_HashVar_2 = "1.2.643.2.2.30.3";
		public const string OID_HashVar_3 = "1.2.643.2.2.30.4";
		/// <summary>
		/// The default is the same string as OID_HashVerbaO, so these two cannot be told apart once
		/// passed on.
		/// </summary>
		public const string OID_HashVar_Default = "1.2.643.2.2.30.1";
		//* Cipher OIDs
		public const string OID_CryptTest = "1.2.643.2.2.31.0";
		public const string OID_CipherVerbaO = "1.2.643.2.2.31.1";
		public const string OID_CipherVar_1 = "1.2.643.2.2.31.2";
		public const string OID_CipherVar_2 = "1.2.643.2.2.31.3";
		public const string OID_CipherVar_3 = "1.2.643.2.2.31.4";
		/// <summary>
		/// The default equals OID_CipherVerbaO.
		/// </summary>
		public const string OID_CipherVar_Default = "1.2.643.2.2.31.1";
		public const string OID_CipherOSCAR = "1.2.643.2.2.31.5";
		public const string OID_CipherTestHash = "1.2.643.2.2.31.6";
		public const string OID_CipherRIC1 = "1.2.643.2.2.31.7";
		// simple Export OIDs
		public const string OID_SipherSimple_VerbaO = "1.2.643.2.2.31.6";
		public const string OID_SipherSimple_Var_1 = "1.2.643.2.2.31.7";
		public const string OID_SipherSimple_Var_2 = "1.2.643.2.2.31.8";
		public const string OID_SipherSimple_Var_3 = "1.2.643.2.2.31.9";
		//* CryptSign OIDs
		public const string OID_SignDH128VerbaO = "1.2.643.2.2.32.2";
		public const string OID_Sign128Var_1 = "1.2.643.2.2.32.3";
		public const string OID_Sign128Var_2 = "1.2.643.2.2.32.4";
		public const string OID_Sign128Var_3 = "1.2.643.2.2.32.5";
		// DH OIDs
		public const string OID_DH128Var_1 = "1.2.643.2.2.33.1";
		public const string OID_DH128Var_2 = "1.2.643.2.2.33.2";
		public const string OID_DH128Var_3 = "1.2.643.2.2.33.3";
		//* ECcryptSign OIDs
		public const string OID_ECCTest3410 = "1.2.643.2.2.35.0";
		public const string OID_ECCSignDHPRO = "1.2.643.2.2.35.1";
		public const string OID_ECCSignDHOSCAR = "1.2.643.2.2.35.2";
		public const string OID_ECCSignDHVar_1 = "1.2.643.2.2.35.3";
		//* ECc DH OIDs
		public const string OID_ElSgDH3410 = "1.2.643.2.2.36.0";
		/// <summary>
		/// Holds the same string as OID_ElSgDH3410.
		/// </summary>
		public const string OID_ECCDHPRO = "1.2.643.2.2.36.0";
		public const string OID_ECCDHPVar_1 = "1.2.643.2.2.36.1";
		//* Структуры, находящиеся в сертификате
		public const int X509_GR3410_PARAMETERS = 5001;
		public const int OBJ_ASN1_CERT_28147_ENCRYPTION_PARAMETERS = 5007;
		//* Тип алгоритмов узла xs:simpleType x509:GR3410EncryptionParameters
		public const string OID_SipherVerbaO = "1.2.643.2.2.31.1";
		public const string OID_SipherVar_1 = "1.2.643.2.2.31.2";
		public const string OID_SipherVar_2 = "1.2.643.2.2.31.3";
		public const string OID_SipherVar_3 = "1.2.643.2.2.31.4";
		public const string OID_SipherVar_Default = "1.2.643.2.2.31.1";
		//* Размер ключа в  байтах 
		public const int SECRET_KEY_LEN = 32;
		public const int G28147_KEYLEN = 32;
		public const int EXPORT_IMIT_SIZE = 4;
		public const int SEANCE_VECTOR_LEN = 8;
		//* Magic codes для ключей алгоритма
		public const int GR3410_1_MAGIC = 0x3147414d;
		public const int GR3410_2_MAGIC = 0x3147414d;
		public const int DH_1_MAGIC = 0x3147414d;
		public const int DH_2_MAGIC = 0x3147414d;
		public const int DH_3_MAGIC = 0x3147414d;
		public const int G28147_MAGIC = 0x374a51fd;
		public const int SIMPLEBLOB_MAGIC = 0x374a51fd;
		//* Magic code для ключа дивесификации
		public const int DIVERS_MAGIC = 0x31564944;
		/// <summary>
		/// This is a byte because it fills a single-byte version field in the blob header.
		/// </summary>
		public const byte BLOB_VERSION = 0x20;

		public CryptoProAPI() {
		}
	}
}
