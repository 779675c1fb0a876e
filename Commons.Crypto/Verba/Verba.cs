using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Commons.Crypto.Verba
{
    /// <summary>
    /// Static entry points into the native library. Every function returns a ushort status, where 0
    /// means success. That value can be cast directly to VerbaErrorCode because the enum's
    /// underlying type is also ushort. Pointers handed back through ref IntPtr parameters point to
    /// native memory. The class exposes FreeMemory for releasing such memory, and the marshaller
    /// never frees it on its own.
    /// </summary>
    public static class VerbaAPI
    {
        /// <summary>
        /// All imports share this library name. It is resolved by the OS loader on the first call,
        /// not at startup, so a missing library shows up as DllNotFoundException at that first
        /// call.
        /// </summary>
        private const String VerbaLib = "wbotho.dll";
        /// <summary>
        /// These are public const values, so their values are copied into any calling assembly at
        /// compile time. Changing a value here does not reach an already-built consumer until that
        /// consumer is recompiled.
        /// </summary>
        public const int MEM_TITLE_LEN      = 37;
        public const int KEY_IN_FILE_LEN    = 48;
        /// <summary>
        /// This is the length without the terminating null. The struct fields that hold a name use
        /// NAME_LEN + 1 = 13 bytes.
        /// </summary>
        public const int NAME_LEN           = 12;
        /// <summary>
        /// This is the length without the terminating null. tagCheck_Status.Alias uses ALIAS_LEN +
        /// 1 = 121 bytes.
        /// </summary>
        public const int ALIAS_LEN          = 120;
        public const int SIGN_TAIL_LEN      = 11;
        public const int FILE_SIGN_LEN      = 87;
        //Подготовка к работе{
        /// <summary>
        /// Функция инициализации криптографических средств
        /// </summary>
        /// <param name="pathToSecret">Путь к каталогу, содержащему закрытые ключи</param>
        /// <param name="pathToBase">Путь к каталогу со справочниками, в том числе, и свой открытый ключ</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort CryptoInit(string pathToSecret, string pathToBase);
        /// <summary>
        /// Функция инициализации электронной цифровой подписи
        /// </summary>
        /// <param name="pathToSecret">Путь к каталогу, содержащему закрытые ключи</param>
        /// <param name="pathToBase">Путь к каталогу со справочниками, в том числе, и свой открытый ключ</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignInit(string pathToSecret, string pathToBase);
        /// <summary>
        /// Функция завершения работы с криптографическими средствами
        /// </summary>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort CryptoDone();
        /// <summary>
        /// Функция завершения работы с ЭЦП
        /// </summary>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignDone();
        #region Функции работы с файлами {
        /// <summary>
        /// Функция формирует AIM имитовставки на входной файл для абонента To, для которого первоначально сформирован
        ///  null-имита (размещен в справочнике открытых ключей).
        /// </summary>
        /// <param name="path">Путь имени проверяемого файла</param>
        /// <param name="From">Номер L-абонента, на открытом ключе которого уже имеется имитовставка ("null-имита"),
        /// который также шифрует документ.</param>
        /// <param name="To">Номер L-абонента, на открытый ключей которого формируется имитовставка (меняет свою null-имитовставку)</param>
        /// <param name="imit_out">Выходной параметр - имитовставка на открытый ключ</param>
        /// <param name="ser">Серийный номер ключа L-абонента From</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort ImitoFile(string path, UInt16 From, UInt16 To, ref UInt32 imit_out, String ser);
        /// <summary>
        /// Функция формирует имитовставку на входной файл для собственного ключа. Абоненты From и Me равны 
        /// </summary>
        /// <param name="path">Путь имени файла</param>
        /// <param name="my_ID">Код ключа</param>
        /// <param name="imit_out">Выходной параметр - имитовставка на открытый ключ</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort ImitoFileOnGK(String path, String my_ID, ref UInt32 imit_out);
        /// <summary>
        /// Функция формирует имитовставку на входной файл на внутренний ключ.
        /// Число итераций цикла hi_x равняется 4096 на каждые 512 байт. (Минимальное время). 
        /// </summary>
        /// <param name="path">Путь имени файла</param>
        /// <param name="key_adr">Указатель на 32-байтовый внутренний ключ</param>
        /// <param name="imit_out">Указатель на 4-байтовую выходную имитовставку</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort ImitoFileOnPassword(String path, byte[] key_adr, ref UInt32 imit_out);
        #region Функции работы с памятью {
        /// <summary>
        /// Формирование имитовставки на область памяти
        /// </summary>
        /// <param name="block">Указатель на блок памяти, на котором нужно сформировать имитовставку</param>
        /// <param name="leng">Указатель на длину блока памяти</param>
        /// <param name="From">Номер L-абонентa, на открытом ключе которого уже имеется имитовставка("null-имита")для Абонента L.
        ///                    Соответствующий открытый ключ содержится в справочнике.</param>
        /// <param name="To">Номер L-абонентa, на открытый ключ которого формируется имитовставка(при измененииsнull-имиты)
        ///                  Соответствующий открытый ключ содержится в справочнике.</param>
        /// <param name="imit_out">Указатель на 4-байтовую выходную имитовставку</param>
        /// <param name="ser">Серийный номер ключа L-абонента From</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort ImitoMem([MarshalAs(UnmanagedType.LPArray)] byte[] block, int leng, ushort From, ushort To, ref UInt32 imit_out, String ser);
        
        /// <summary>
        /// Формирование имитовставки на область памяти на внутренний ключ
        /// </summary>
        /// <param name="block">Указатель на блок памяти, на котором нужно сформировать имитовставку</param>
        /// <param name="leng">Указатель на длину блока памяти</param>
        /// <param name="key_adr">Указатель на 32-байтовый внутренний ключ</param>
        /// <param name="imit_out">Указатель на 4-байтовую выходную имитовставку</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort ImitoMemOnPassword([MarshalAs(UnmanagedType.LPArray)] byte[] block, int leng, byte[] key_adr, ref uint imit_out);
        #endregion{
        #region Функции работы с ЭЦП
        /// <summary>
        /// Функция выпускает записи в системный журнал ОС о некотором логине.
        /// </summary>
        /// <param name="path">Путь имени файла</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignLogIn(String path);
        /// <summary>
        /// Функция выпускает записи в системный журнал ОС о некотором логауте
        /// </summary>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignLogOut();
        /// <summary>
        /// Функция формирует электронную цифровую подпись (ЭЦП)
        /// </summary>
        /// <param name="src_file_name">Указатель на имя исходного (входного) файла размером до 4 Гбайт.</param>
        /// <param name="dst_file_name">Указатель на имя файла, в который будет помещен исходный файл со сформированной ЭЦП, в том числе с добавленным "хвостом" Размер выходного файла на 104 байта больше размера входного файла</param>
        /// <param name="name">Указатель на строку, содержащую имя пользователя, который использует ключ ЭЦП.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignFile(String src_file_name, String dst_file_name, StringBuilder name);
        /// <summary>
        /// Функция проверяет подпись файла
        /// </summary>
        /// <param name="file_name">Указатель на имя файла.</param>
        /// <param name="count">В этом байте записывается количество элементов в массиве записей статуса. 
        /// Т.е. количество ключей, которыми был подписан файл.</param>
        /// <param name="stat_array">В этом массиве формируется набор записей статуса (STATUS) проверки 
        /// ЭЦП файла file_name, 
        /// имен «владельцев» ключей ЭЦП и псевдонимов ключей ЭЦП.
        /// </param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort check_file_sign(String file_name, ref byte count, ref IntPtr stat_array);
        /// <summary>
        /// Функция проверяет подпись файла
        /// </summary>
        /// <param name="file_name">Указатель на имя файла.</param>
        /// <param name="open_keys_array">Указатель на массив указателей на открытые ключи, с которыми
        ///необходимо выполнить проверку.Формат: KC_RND, KC1_RND, KC2_RND, GK_RND
        /// Если массив содержал KC_RND/ KC1_RND/ KC2_RND, ВСЕГДА PROXY_RND должен соответствовать данному  ключу Длина элемента 64+3=67 байт</param>
        /// <param name="open_keys_quantity">Размер массива с указателями на открытые ключи 4*N (N - кол-во открытых ключей).</param>
        /// <param name="count">В этом байте записывается количество подписей в файле.</param>
        /// <param name="stat_array">В этом массиве формируется набор записей статуса проверки ЭЦП.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort check_file_sign_ex(String file_name, IntPtr[] open_keys_array, UInt32 open_keys_quantity, ref byte count, ref IntPtr stat_array);
        /// <summary>
        /// Функция заполняет таблицу записей о ЭЦП по её ссылке (по начальному адресу памяти)
        /// </summary>
        /// <param name="name">Указатель на имя файла.</param>
        /// <param name="info">Адрес начала таблицы, выделенной под запись о ЭЦП</param>
        /// <param name="sign_quantity">Указатель на целое беззнаковое, где возвращается количество подписей файла.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetFileSignInfo(String name, ref IntPtr info, ref UInt32 sign_quantity);
        /// <summary>
        /// Формирование отдельного файла ЭЦП
        /// </summary>
        /// <param name="src_file_name">Указатель на имя исходного (входного) файла</param>
        /// <param name="name">Указатель на строку, содержащую имя пользователя, который использует ключ ЭЦП.</param>
        /// <param name="sign_file">Указатель на имя файла выходного файла</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignFileSeparate(String src_file_name, StringBuilder name, String sign_file);
        /// <summary>
        /// Функция проверяет подпись файла с отдельным файлом ЭЦП
        /// </summary>
        /// <param name="src_file">Указатель на имя файла.</param>
        /// <param name="count">В этом байте записывается количество элементов в массиве записей статуса.
        /// Т.е. количество ключей, которыми был подписан файл.</param>
        /// <param name="stat_array">В этом массиве формируется набор записей статуса (STATUS) проверки ЭЦП файла file_name,
        /// имен «владельцев» ключей ЭЦП и псевдонимов ключей ЭЦП.</param>
        /// <param name="sign_file">Указатель на имя файла ЭЦП</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort CheckFileSeparate(String src_file, ref byte count, ref IntPtr stat_array, String sign_file);
        /// <summary>
        /// Функция удляет последние записи в файле с ЭЦП
        /// </summary>
        /// <param name="file_name">Указатель на имя файла.</param>
        /// <param name="count">параметр задающий количество удаляемых записей</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort DelSign(String file_name, sbyte count);
        /// <summary>
        /// Формирование ЭЦП на область памяти
        /// </summary>
        /// <param name="block">Указатель на блок памяти, на котором нужно сформировать ЭЦП</param>
        /// <param name="leng">Указатель на длину блока памяти</param>
        /// <param name="name">Указатель на строку, содержащую имя пользователя, который использует ключ ЭЦП.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignMemEx([MarshalAs(UnmanagedType.LPArray)] byte[] block, ref UInt32 leng, StringBuilder name);
        /// <summary>
        /// Функция проверяет подпись блока в памяти
        /// </summary>
        /// <param name="block">Указатель на область памяти</param>
        /// <param name="leng">Длина области памяти.</param>
        /// <param name="count">В этом байте записывается количество элементов в массиве записей статуса. 
        /// Т.е. количество ключей, которыми был подписан файл.</param>
        /// <param name="stat_array">В этом массиве формируется набор записей статуса (SIGN_STATUS) проверки 
        /// ЭЦП файла file_name, 
        /// имен «владельцев» ключей ЭЦП и псевдонимов ключей ЭЦП.
        /// </param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort check_mem_sign(byte[] block, uint leng, ref byte count, ref IntPtr stat_array);
        /// <summary>
        /// Программа удаления записи (ей) о ЭЦП в памяти.
        /// </summary>
        /// <param name="block">указатель на памяти</param>
        /// <param name="leng">указатель на длину памяти</param>
        /// <param name="count">параметр задающий количество удаляемых записей</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort Del_Mem_Sign([MarshalAs(UnmanagedType.LPArray)] byte[] block, ref UInt32 leng, short count);
        /// <summary>
        /// Формирование отдельного блока ЭЦП
        /// </summary>
        /// <param name="block">Указатель на блок памяти, по которому формируется ЭЦП</param>
        /// <param name="leng">Длина области памяти, по которой формируется ЭЦП</param>
        /// <param name="sign_block_leng">Указатель на длину блока памяти, выделенного для подписи</param>
        /// <param name="name">Указатель на строку, содержащую имя пользователя, который использует ключ ЭЦП</param>
        /// <param name="sign_block">Указатель на блок памяти для подписи</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignMemSeparateEx(byte[] block, UInt32 leng, ref UInt32 sign_block_leng, String name, byte[] sign_block);
        /// <summary>
        /// Функция проверяет подпись области памяти с отдельным блоком ЭЦП
        /// </summary>
        /// <param name="block">Указатель на область памяти</param>
        /// <param name="leng">Длина области памяти</param>
        /// <param name="sign_block_leng">Длина блока памяти с ЭЦП</param>
        /// <param name="count">В этом байте записывается количество элементов в массиве записей статуса. 
        /// Т.е. количество ключей, которыми был подписан файл.</param>
        /// <param name="stat_array">В этом массиве формируется набор записей статуса (STATUS) проверки 
        /// ЭЦП файла file_name, 
        /// имен «владельцев» ключей ЭЦП и псевдонимов ключей ЭЦП.
        /// </param>
        /// <param name="sign_block">Указатель на блок ЭЦП</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort CheckMemSeparate(byte[] block, UInt32 leng, UInt32 sign_block_leng, ref byte count, ref IntPtr stat_array, byte[] sign_block);
        /// <summary>
        /// Функция заполняет таблицу записей о ЭЦП по её ссылке (по начальному адресу памяти)
        /// </summary>
        /// <param name="block">Указатель на область памяти</param>
        /// <param name="leng">Длина области памяти</param>
        /// <param name="info">Адрес начала таблицы, выделенной под запись о ЭЦП</param>
        /// <param name="sign_quantity">Указатель на целое беззнаковое, где возвращается количество подписей файла.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetMemSignInfo(byte[] block, UInt32 leng, ref IntPtr info, ref UInt32 sign_quantity);
        #endregion
        /// <summary>
        /// Функция освобождения памяти
        /// </summary>
        /// <param name="lpMemory">Указатель на освобождаемую память</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort FreeMemory(IntPtr lpMemory);
        #region Работа со справочником
        /// <summary>
        /// Функция просмотра алиаса
        /// </summary>
        /// <param name="base_dir">Указатель на имя каталога с файлами справочника</param>
        /// <param name="open_key_ID">Указатель на идентификатор ОК, по которому выполняется поиск 512-битного алиаса</param>
        /// <param name="alias">Указатель на строку, содержащую имя пользователя, который использует ключ ЭЦП.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetAlias(String base_dir, String open_key_ID, StringBuilder alias);
        /// <summary>
        /// Функция просмотра dL-кода сменного ключевого носителя.
        /// </summary>
        /// <param name="curr_ID">Указатель на строку, содержащую идентификатор ключа</param>
        /// <param name="S_or_E">Указатель на гибком диске, на котором находится
        /// 32-байтовый user S-ключ.S – ключ ЭЦП. E – ключ обмена.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetCurrID([MarshalAs(UnmanagedType.LPStr)] StringBuilder curr_ID, char S_or_E);
        /// <summary>
        /// Функция получения идентификатора ключа на гибком диске.
        /// </summary>
        /// <param name="flop_ID">Указатель на строку, в которую записывается идентификатор ключа</param>
        /// <param name="S_or_E">Тип ключа. S – ключ ЭЦП. E – ключ обмена.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetFlopID([MarshalAs(UnmanagedType.LPStr)] StringBuilder flop_ID, char S_or_E);
        /// <summary>
        /// Функция получения идентификатора ключа на ключевом устройстве.
        /// </summary>
        /// <param name="key_dev">Указатель на имя ключевого устройства</param>
        /// <param name="key_ID">Указатель на строку, в которую записывается идентификатор ключа</param>
        /// <param name="S_or_E">Тип ключа. S – ключ ЭЦП. E – ключ обмена.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetKeyID([MarshalAs(UnmanagedType.LPStr)] String key_dev, [MarshalAs(UnmanagedType.LPStr)] StringBuilder key_ID, char S_or_E);
        /// <summary>
        /// Функция извлекает открытый ключ из справочника
        /// </summary>
        /// <param name="base_dir">Указатель на имя каталога с файлами справочника в формате ASCII</param>
        /// <param name="open_key_ID">Указатель на идентификатор открытого ключа, который включен в справочник</param>
        /// <param name="key">Указатель на строку, содержащую 64 байта открытого ключа KC1_RND, если открытый ключ – обычный, ключ содержит 132 байта</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort ExtractKey([MarshalAs(UnmanagedType.LPStr)] String base_dir, [MarshalAs(UnmanagedType.LPStr)] String open_key_ID, byte[] key);

        #endregion
        /// <summary>
        /// Шифрование файла.
        /// </summary>
        /// <param name="file_in">Указатель на входной файл.</param>
        /// <param name="file_out">Указатель на выходной файл.</param>
        /// <param name="From">Указатель на строку ASCII, в которой хранится отправитель.</param>
        /// <param name="open_keys_array">Указатель на массив указателей на ключи, которые будут использованы.</param>
        /// <param name="open_keys_quantity">Размер массива с указателями на открытые ключи 4*N (N - кол-во ОК).</param>
        /// <param name="flags">Параметры флагов шифрования, в CKF записано: 
        /// FN    1  Оставить незашифрованным заголовок файла (предложенный размер блоков FC - 1024) 
        /// FS    2  10240 
        /// FM    4  131072; Максимальный размер блока шифрования при FE=0. 
        /// FB    8  33554432; Минимальный размер блока шифрования при FE=0. 
        /// Только один флаг может принимать значение 2, 4 или 8. 
        /// При этом размер блока больше FS блоки шифруются по схеме ГОСТ 28147, в противном случае – 
        /// незашифрованные блоки не превышают по размеру FC блоков.
        /// FE    128  Сжатие файла при шифровании
        /// file_out – выходной файл. Длина выходного файла больше длины входного: 
        /// добавляется 36-байтовая область, состоящая из 4-х имитовставок по 4 байта каждая (если используется 4 ключа). 
        /// А в отдельных случаях, при прямой генерации ключей из пароля или флэш–носителя длина файла будет ещё больше на 32 байта.
        /// </param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort EnCryptFileEx(String file_in, String file_out, String From, IntPtr[] open_keys_array, UInt16 open_keys_quantity, Int32 flags);
        /// <summary>
        /// Функция подписи файла справочника открытых ключей закрытым ключом СПР
        /// </summary>
        /// <param name="base_dir">Указатель на имя каталога с файлами справочника</param>
        /// <param name="ser">Указатель на серийный номер ключа</param>
        /// <param name="my_ID">Указатель на код ключа</param>
        /// <param name="S_or_E">Указатель на гибком диске, на котором находится
        /// 32-байтовый user S-ключ.S – ключ ЭЦП. E – ключ обмена.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SignSpr([MarshalAs(UnmanagedType.LPStr)] String base_dir, [MarshalAs(UnmanagedType.LPStr)] String ser, [MarshalAs(UnmanagedType.LPStr)] String my_ID, char S_or_E);
        /// <summary>
        /// Функция проверки подписи справочника открытых ключей закрытым ключом СПР
        /// </summary>
        /// <param name="base_dir">Указатель на имя каталога с файлами справочника</param>
        /// <param name="ser">Указатель на серийный номер ключа</param>
        /// <param name="list">Указатель на область памяти list, в которую будет записан справочник открытых ключей</param>
        /// <param name="num">Указатель на количество записей в справочнике</param>
        /// <param name="my_ID">Указатель на код ключа</param>
        /// <param name="S_or_E">Указатель на гибком диске, на котором находится
        /// 32-байтовый user S-ключ.S – ключ ЭЦП. E – ключ обмена.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort CheckSpr([MarshalAs(UnmanagedType.LPStr)] String base_dir, [MarshalAs(UnmanagedType.LPStr)] String ser, ref IntPtr list, ref UInt16 num, [MarshalAs(UnmanagedType.LPStr)] String my_ID, char S_or_E);
        /// <summary>
        /// Функция добавления открытого ключа в справочник
        /// </summary>
        /// <param name="BaseDir">Указатель на имя каталога с файлами справочника</param>
        /// <param name="open_key">Указатель на буфер с открытым ключом KC1_RND (132 байта), KC2_RND (294 байта) 
        /// или  GK_RND (131 байта), где буфер содержит уже идентификатор открытого ключа, который рассчитать 
        /// при обработке справочника.
        /// Обычный ключ содержит 132 байта. Система ключей содержит 132 байта (первичный KС1_RND) 
        /// и 162 байта резервный KС2_RND (общее кол-во байт ключа 294).</param>
        /// <param name="My_ID">Указатель на код ключа</param>
        /// <param name="S_E">Ключ защиты ключа на флэше (S/E).S – ЭЦП.E – обмен ключами</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort AddOpenKey([MarshalAs(UnmanagedType.LPStr)] String BaseDir, [MarshalAs(UnmanagedType.LPArray)] byte[] open_key, [MarshalAs(UnmanagedType.LPStr)] String My_ID, char S_E);
        /// <summary>
        /// Функция получения содержимого справочника открытых ключей.
        /// </summary>
        /// <param name="base_dir">Указатель на имя каталога с файлами справочника</param>
        /// <param name="ser">Указатель на серийный номер ключа</param>
        /// <param name="list">Указатель на область памяти list, в которую будет записан справочник открытых ключей</param>
        /// <param name="num">Указатель на количество записей в справочнике</param>
        /// <param name="S_or_E">Указатель на гибком диске, на котором находится
        /// 32-байтовый user S-ключ.S – ключ ЭЦП. E – ключ обмена.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort SprList([MarshalAs(UnmanagedType.LPStr)] String base_dir, [MarshalAs(UnmanagedType.LPStr)] String ser, ref IntPtr list, ref UInt16 num, char S_or_E);
        /// <summary>
        /// Функция шифрования памяти по абоненту.
        /// </summary>
        /// <param name="in_mem_buf">Указатель на блок памяти, который необходимо зашифровать</param>
        /// <param name="leng">Указатель на длину блока памяти</param>
        /// <param name="out_mem_buf">Указатель на блок зашифрованной памяти</param>
        /// <param name="From">Указатель на строку ASCII, в которой хранится отправитель</param>
        /// <param name="open_keys_array">Указатель на массив указателей на ключи, которые будут использованы, размер массива 0, 4, 8 или 12 байтов.
        /// Значение 0 допустимо только в случае (и только в этом случае) шифрования по паролю или по флеш–носителю.
        /// В противном случае размер открытых ключей 4(8, 12)*N (N - кол-во открытых ключей), т.е. максимальное кол-во открытых ключей 3, на каждый ключ указатель 4 байта. 
        /// если открытых ключей 3, то первый будет первичный KС1_RND, второй резервный KС2_RND, третий GK_RND.</param>
        /// <param name="open_keys_quantity">Размер массива с указателями на открытые ключи 4*N (N - кол-во ОК).</param>
        /// <param name="flags">Параметры флагов шифрования</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort EnCryptMemEx([MarshalAs(UnmanagedType.LPArray)] byte[] in_mem_buf, ref uint leng, [MarshalAs(UnmanagedType.LPArray)] byte[] out_mem_buf, String From, IntPtr[] open_keys_array, UInt16 open_keys_quantity, Int32 flags);
        /// <summary>
        /// Функция расшифрования файла.
        /// </summary>
        /// <param name="file_in">Указатель на входной файл</param>
        /// <param name="file_out">Указатель на выходной файл</param>
        /// <param name="abonent">Указатель на строку, где хранится абонент</param>
        /// <param name="pub_key">Указатель на буфер, где хранится открытый ключ, совмещенный с шифруемым файлом.
        /// Доступно шифрование не только по открытому ключу из справочника. 
        /// Ключ может быть «добавлен» к файлу. Отправитель сообщения подписал зашифрованный файл своим открытым ключом KC1_RND. 
        /// Ключ может быть совещен с шифруемым файлом. В этом случае длина файла из памяти увеличится на 132 байта (1 ключ), или 
        /// 294 байт 2 ключа 132+162.
        /// Если необходимо расшифровать файл, использовавший данную возможность, нужно указать указатель на буфер, где хранится 
        /// открытый ключ, совмещенный с шифруемым файлом (для параметра pub_key функции DeCryptFileEx/ DeCryptMemEx). 
        /// </param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort DeCryptFileEx(String file_in, String file_out, String abonent, byte[] pub_key);
        /// <summary>
        /// Функция расшифрования памяти.
        /// </summary>
        /// <param name="buffer">Указатель на блок памяти</param>
        /// <param name="leng">Указатель на длину блока памяти</param>
        /// <param name="abonent">Указатель на строку, где хранится абонент</param>
        /// <param name="pub_key">Указатель на буфер, где храниться открытый ключ, совмещенный с шифруемым файлом.
        /// Доступно шифрование не только по открытому ключу из справочника. 
        /// Ключ может быть «добавлен» к файлу. Отправитель сообщения подписал зашифрованный файл своим открытым ключом KC1_RND. 
        /// Ключ может быть совещен с шифруемым файлом. В этом случае длина файла из памяти увеличится на 132 байта (1 ключ), или 
        /// 294 байт 2 ключа 132+162.
        /// Если необходимо расшифровать файл, использовавший данную возможность, нужно указать указатель на буфер, где хранится 
        /// открытый ключ, совмещенный с шифруемым файлом (для параметра pub_key функции DeCryptFileEx/ DeCryptMemEx). 
        /// </param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort DeCryptMemEx([MarshalAs(UnmanagedType.LPArray)] byte[] buffer, ref uint leng, String abonent, byte[] pub_key);
        /// <summary>
        /// Функция, вернет имя отправителя, который зашифровал данный block.
        /// </summary>
        /// <param name="mem_block">Указатель на блок памяти</param>
        /// <param name="leng">Указатель на длину блока памяти</param>
        /// <param name="sender_id">Указатель, в котором вернется имя отправителя, шифровавшего данный block (При статусе функции E_CONTROL память содержит случайное значение)</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetMemSenderID([MarshalAs(UnmanagedType.LPArray)] byte[] mem_block, UInt32 leng, [MarshalAs(UnmanagedType.LPStr)] StringBuilder sender_id);
        /// <summary>
        /// Функция вернет имя отправителя, который зашифровал данный file.
        /// </summary>
        /// <param name="path">Указатель на имя входного файла</param>
        /// <param name="sender_id">Указатель, в котором вернется имя отправителя, шифровавшего данный file
        /// (При статусе функции E_CONTROL память содержит случайное значение)</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetFileSenderID(String path, StringBuilder sender_id);
        /// <summary>
        /// Функция получения содержимого справочника открытых ключей по имени зашифрованного файла.
        /// </summary>
        /// <param name="file_name">Указатель на имя зашифрованного файла</param>
        /// <param name="abonents">Указатели на количество записей в справочнике</param>
        /// <param name="user_list">Указатели на область памяти list, в которую будет записан справочник открытых ключей</param>
        /// <param name="ser">Указатель на серийный номер ключа</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetCryptKeysF([MarshalAs(UnmanagedType.LPStr)] String file_name, ref UInt16 abonents, ref IntPtr user_list, [MarshalAs(UnmanagedType.LPStr)] StringBuilder ser);
        /// <summary>
        /// Функция получения содержимого справочника открытых ключей по блоку зашифрованной памяти.
        /// </summary>
        /// <param name="block">Указатель на блок зашифрованной памяти</param>
        /// <param name="leng">Указатель на длину блока памяти</param>
        /// <param name="abonents">Указатель на количество записей в справочнике</param>
        /// <param name="user_list">Указатель на область памяти list, в которую будет записан справочник открытых ключей</param>
        /// <param name="ser">Указатель на серийный номер ключа</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetCryptKeysM(byte[] block, UInt32 leng, ref UInt16 abonents, ref IntPtr user_list, StringBuilder ser);
        /// <summary>
        /// Функция удаляет ключ драйвера Asyncr: устанавливает слоты в свободное состояние,
        /// в flash-БИОС сбрасываются соответствующие байты, контрольная сумма пересчитывается.
        /// </summary>
        /// <param name="Key_ID">Указатель на идентификатор ключа</param>
        /// <param name="flag">Указатель на флаг: true – расчет контрольной суммы драйвера не выполняется,
        /// т.е. удаление производится в драйвере; false –  контрольная сумма драйвера пересчитывается,
        /// а ключевой информации сбрасывается.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort ResetKeyEx(String Key_ID, [MarshalAs(UnmanagedType.Bool)] bool flag);
        /// <summary>
        /// Функция чтения из драйвера Asyncr информации о загруженных ключах.
        /// </summary>
        /// <param name="Keys_Info">Указатель на массив структур (слотов), описывающих ключи.  Заполняется функцией.</param>
        /// <param name="n_Key_Slot">Указатель на int переменную, в которую записывается число слотов и равно длине массива структур.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort GetDrvInfo([Out(), MarshalAs(UnmanagedType.LPArray)] USR_KEYS_INFO[] Keys_Info, ref UInt32 n_Key_Slot);
        /// <summary>
        /// Функция загрузки ключа из сменного ключевого носителя в драйвер Asyncr. 
        /// </summary>
        /// <param name="Key_Dev">Указатель на имя .dll библиотеки доступа: Win32_KU_AM.dll,
        /// Win32_KU_PT.dll, Win32_KU_RT.dll, Win32_KU_RS.dll, Win32_KU_CT.dll.
        /// Знаменатель + id ключа для драйвера KU_PT.
        /// </param>
        /// <param name="Key_ID">Указатель на идентификатор ключа</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort InitKey(String Key_Dev, String Key_ID);
        /// <summary>
        /// Функция шифрования файла.
        /// </summary>
        /// <param name="file_in">Указатель на входной файл</param>
        /// <param name="file_out">Указатель на выходной файл</param>
        /// <param name="node_From">Номер L-абонента,</param>
        /// <param name="node_To">Номер L-абонента</param>
        /// <param name="ser">Серийный номер ключа L-абонента.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort EnCryptFile(String file_in, String file_out, UInt16 node_From, [MarshalAs(UnmanagedType.LPArray)] UInt16[] node_To, String ser);
        /// <summary>
        /// Функция расшифрования файла.
        /// </summary>
        /// <param name="file_in">Указатель на входной файл.</param>
        /// <param name="file_out">Указатель на выходной файл.</param>
        /// <param name="abonent">Указатель на абонента.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort DeCryptFile(String file_in, String file_out, UInt16 abonent);
        /// <summary>
        /// Функция формирует случайную последовательность на основе СГЧ А7.
        /// </summary>
        /// <param name="buff">Указатель на выделенный массив байт</param>
        /// <param name="rnd_size">Размер массива байт</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort Rndm([MarshalAs(UnmanagedType.LPArray)] byte[] buff, Int32 rnd_size);
        /// <summary>
        /// Функция создания файла с использованием гибкого диска для хранения ключа. 
        /// </summary>
        /// <param name="media">Указатель на имя флэш-носителя.</param>
        /// <param name="ZeroPtr">Указатель.</param>
        /// <param name="flags">Флаг INIT_FLAG.</param>
        /// <param name="path_hd">Указатель на имя файла с закрытым ключом;</param>
        /// <param name="encr_id">Указатель на имя используемого DLL для выработки ключа шифрования КС2.</param>
        [DllImport(VerbaLib, CharSet = CharSet.Ansi)]
        public static extern ushort verba_key_set(string media, IntPtr ZeroPtr, ref int flags, string path_hd, string encr_id);
        #endregion

    }
    /// <summary>
    /// Status codes returned by every entry point in VerbaAPI. The numbering has gaps (5, 9, 13–20,
    /// 28 and 40–100 are not defined). A cast from a native value outside these names still
    /// succeeds, but it yields an unnamed enum value with no ErrorDescription attribute, so lookups
    /// by attribute must handle that case.
    /// </summary>
    public enum VerbaErrorCode : ushort
    {
        /// <summary>
        ///     Нет ошибки. Функция завершилась успешно.
        /// </summary>
        [ErrorDescription("	Нет ошибки. Функция завершилась успешно.")]
        NO_ERROR = 0,
        /// <summary>
        ///     Не хватает динамической памяти.
        /// </summary>
        [ErrorDescription("Не хватает динамической памяти.")]
        E_NO_MEM = 1,
        /// <summary>
        ///     Сбой крипто-функции или искажение тела библиотеки.
        /// </summary>
        [ErrorDescription("	Сбой криптографической функции или искажение тела библиотеки.")]
        E_CONTROL = 2,
        /// <summary>
        ///     Ошибка датчика случайных чисел.
        /// </summary>
        [ErrorDescription("Ошибка датчика случайных чисел.")]
        E_DRIVER = 3,
        /// <summary>
        ///     Не совпадает имитовставка — файл (блок памяти) искажен.
        /// </summary>
        [ErrorDescription("Не совпадает имитовставка — файл (блок памяти) искажен.")]
        E_IMMITO = 4,
        /// <summary>
        ///     Ключ не найден (или искажен).
        /// </summary>
        [ErrorDescription("Ключ не найден (или искажен).")]
        E_KEY_NOT_FOUND = 6,
        /// <summary>
        ///     Ошибка параметра обращения к функции.
        /// </summary>
        [ErrorDescription("Ошибка параметра обращения к функции.")]
        E_PARAM = 7,
        /// <summary>
        ///     Ошибка инициализации.
        /// </summary>
        [ErrorDescription("Ошибка инициализации.")]
        E_INIT = 8,
        /// <summary>
        ///     Неверная длина блока памяти.
        /// </summary>
        [ErrorDescription("Неверная длина блока памяти.")]
        E_MEM_LENGTH = 10,
        /// <summary>
        ///     Попытка расшифровать незашифрованный блок памяти.
        /// </summary>
        [ErrorDescription("Попытка расшифровать незашифрованный блок памяти.")]
        E_MEM_NOT_ENCRYPTED = 11,
        /// <summary>
        ///     Попытка проверить подпись неподписанного блока памяти
        /// </summary>
        [ErrorDescription("Попытка проверить подпись неподписанного блока памяти")]
        E_MEM_NOT_SIGNED = 12,
        /// <summary>
        ///     Ошибка открытия входного файла.
        /// </summary>
        [ErrorDescription("Ошибка открытия входного файла.")]
        E_OPEN_IN_FILE = 21,
        /// <summary>
        ///     Ошибка открытия выходного файла.
        /// </summary>
        [ErrorDescription("Ошибка открытия выходного файла.")]
        E_OPEN_OUT_FILE = 22,
        /// <summary>
        ///     Ошибка записи файла.
        /// </summary>
        [ErrorDescription("Ошибка записи файла.")]
        E_WRITE_FILE = 23,
        /// <summary>
        ///     Ошибка чтения файла.
        /// </summary>
        [ErrorDescription("Ошибка чтения файла.")]
        E_READ_FILE = 24,
        /// <summary>
        ///     Ошибка переименования файла.
        /// </summary>
        [ErrorDescription("Ошибка переименования файла.")]
        E_RENAME_FILE = 25,
        /// <summary>
        ///     Неверная (например, нулевая) длина файла.
        /// </summary>
        [ErrorDescription("Неверная (например, нулевая) длина файла.")]
        E_FILE_LENGTH = 26,
        /// <summary>
        ///     Несовпадение контрольной суммы зашифрованного файла.
        /// </summary>
        [ErrorDescription("Несовпадение контрольной суммы зашифрованного файла.")]
        E_SRC = 27,
        /// <summary>
        ///     Попытка расшифрования незашифрованного файла.
        /// </summary>
        [ErrorDescription("Попытка расшифрования незашифрованного файла.")]
        E_FILE_NOT_ENCRYPTED = 29,
        /// <summary>
        ///     Попытка проверки подписи неподписанного файла.
        /// </summary>
        [ErrorDescription("Попытка проверки подписи неподписанного файла.")]
        E_FILE_NOT_SIGNED = 30,
        /// <summary>
        ///     Ошибка смещения файлового указателя.
        /// </summary>
        [ErrorDescription("Ошибка смещения файлового указателя.")]
        E_SEEK = 31,
        /// <summary>
        ///     Ошибка закрытия файла.
        /// </summary>
        [ErrorDescription("Ошибка закрытия файла.")]
        E_CLOSE = 32,
        /// <summary>
        ///     Ошибка удаления файла.
        /// </summary>
        [ErrorDescription("Ошибка удаления файла.")]
        E_DELETE_FILE = 33,
        /// <summary>
        ///     Ошибка при чтении GK.
        /// </summary>
        [ErrorDescription("Ошибка при чтении GK.")]
        E_GK = 34,
        /// <summary>
        ///     Ошибка при чтении KC.
        /// </summary>
        [ErrorDescription("Ошибка при чтении KC.")]
        E_KC = 35,
        /// <summary>
        ///     Ошибка при обращении к сменному ключевому устройству.
        /// </summary>
        [ErrorDescription("Ошибка при обращении к сменному ключевому устройству.")]
        E_DEVICE = 36,
        /// <summary>
        ///     Попытка перезаписи ключа в драйвер ASYNCR.
        /// </summary>
        [ErrorDescription("Попытка перезаписи ключа в драйвер ASYNCR.")]
        E_REDEFINE = 37,
        /// <summary>
        ///     В драйвере ASYNCR нет свободных слотов.
        /// </summary>
        [ErrorDescription("В драйвере ASYNCR нет свободных слотов.")]
        E_NO_FREE_SLOTS = 38,
        /// <summary>
        ///     Ошибка при загрузке ключа в драйвер ASYNCR.
        /// </summary>
        [ErrorDescription("Ошибка при загрузке ключа в драйвер ASYNCR.")]
        E_KEY_NOT_SET = 39,
        /// <summary>
        ///     Номер ключа NUM или NUMP не соответствует считанному из драйвера Asyncr
        /// </summary>
        [ErrorDescription("Номер ключа NUM или NUMP не соответствует считанному из драйвера Asyncr")]
        ERR_NUMP = 101,
        /// <summary>
        ///     Значение хэш-функции не совпало.
        /// </summary>
        [ErrorDescription("Значение хэш-функции не совпало.")]
        ERR_HASH = 102,
        /// <summary>
        ///     Ошибка при открытии файла со справочником открытых ключей.
        /// </summary>
        [ErrorDescription("Ошибка при открытии файла со справочником открытых ключей.")]
        ERR_OPEN_SPR = 103,
        /// <summary>
        ///     Ошибка при открытии файла с имитовставками.
        /// </summary>
        [ErrorDescription("Ошибка при открытии файла с имитовставками.")]
        ERR_OPEN_IMM = 104,
        /// <summary>
        ///     Ошибка чтения UZ.
        /// </summary>
        [ErrorDescription("Ошибка чтения UZ.")]
        ERR_UZ = 105,
        /// <summary>
        ///     Ошибка чтения CKD или CKDI.
        /// </summary>
        [ErrorDescription("Ошибка чтения CKD или CKDI.")]
        ERR_CKD = 106,
        /// <summary>
        ///     Длина файла со справочником не соответствует длине файла с имитовставками.
        /// </summary>
        [ErrorDescription("Длина файла со справочником не соответствует длине файла с имитовставками.")]
        ERR_IMM_SPR = 107,
        /// <summary>
        ///     Ошибка чтения файла со справочником открытых ключей.
        /// </summary>
        [ErrorDescription("Ошибка чтения файла со справочником открытых ключей.")]
        ERR_READ_SPR = 108,
        /// <summary>
        ///     Ошибка записи в файл со справочником открытых ключей.
        /// </summary>
        [ErrorDescription("Ошибка записи в файл со справочником открытых ключей.")]
        ERR_WRITE_SPR = 109,
        /// <summary>
        ///     Ошибка чтения файла с имитовставками.
        /// </summary>
        [ErrorDescription("Ошибка чтения файла с имитовставками.")]
        ERR_READ_IMM = 110,
        /// <summary>
        ///     Имитовставка неверна.
        /// </summary>
        [ErrorDescription("Имитовставка неверна.")]
        ERR_IMM = 111,
        /// <summary>
        ///     Открытый ключ скомпрометирован.
        /// </summary>
        [ErrorDescription("Открытый ключ скомпрометирован.")]
        ERR_COMPROM = 112,
        /// <summary>
        ///     Ошибка при создании каталога.
        /// </summary>
        [ErrorDescription("Ошибка при создании каталога.")]
        ERR_CRE_DIR = 113,
        /// <summary>
        ///     Ошибка при создании файла *.imm, *.imp, или *.spr.
        /// </summary>
        [ErrorDescription("Ошибка при создании файла *.imm, *.imp, или *.spr.")]
        ERR_CRE_FILE = 114,
        /// <summary>
        ///     В заданном каталоге уже существует файл *.spr.
        /// </summary>
        [ErrorDescription("В заданном каталоге уже существует файл *.spr.")]
        ERR_EXIST_SPR = 115,
        /// <summary>
        ///     Ошибка записи в файл имитовставок.
        /// </summary>
        [ErrorDescription("Ошибка записи в файл имитовставок.")]
        ERR_WRITE_IMM = 116,
        /// <summary>
        ///     Указанный открытый ключ отсутствует в справочнике.
        /// </summary>
        [ErrorDescription("Указанный открытый ключ отсутствует в справочнике.")]
        ERR_NO_KEY = 117,
        /// <summary>
        ///     Неверная длина файла *.imm, *.imp, или *.spr.
        /// </summary>
        [ErrorDescription("Неверная длина файла *.imm, *.imp, или *.spr.")]
        ERR_LENGTH = 118,
        /// <summary>
        ///     Ошибка открытия временного файла.
        /// </summary>
        [ErrorDescription("Ошибка открытия временного файла.")]
        ERR_OPEN_TMP = 119,
        /// <summary>
        ///     Справочник открытых ключей пуст.
        /// </summary>
        [ErrorDescription("Справочник открытых ключей пуст.")]
        ERR_SPR_EMPTY = 120,
        /// <summary>
        ///     Заголовок открытого ключа искажен.
        /// </summary>
        [ErrorDescription("Заголовок открытого ключа искажен.")]
        ERR_KEY_HEAD = 121,
        /// <summary>
        ///     Справочник открытых ключей не найден.
        /// </summary>
        [ErrorDescription("Справочник открытых ключей не найден.")]
        ERR_FIND_SPR = 122,
        /// <summary>
        ///     Открытый ключ не является резервным.
        /// </summary>
        [ErrorDescription("Открытый ключ не является резервным.")]
        ERR_NO_RES = 123,
        /// <summary>
        ///     Заголовок файла с имитовставками искажен.
        /// </summary>
        [ErrorDescription("Заголовок файла с имитовставками искажен.")]
        ERR_IMM_HEAD = 124,
        /// <summary>
        ///     Нет имитовставки на открытый ключ.
        /// </summary>
        [ErrorDescription("Нет имитовставки на открытый ключ.")]
        ERR_NO_SIGN = 125,
        /// <summary>
        ///     Нет имитовставки на открытый ключ.
        /// </summary>
        [ErrorDescription("Нет имитовставки на открытый ключ.")]
        ERR_NO_IMM = 126,
        /// <summary>
        ///     Ошибка при обращении к гибкому диску.
        /// </summary>
        [ErrorDescription("Ошибка при обращении к гибкому диску.")]
        ERR_FLOP = 127,
    }
    /// <summary>
    /// Managed mirror of one native signature-check status record. Field order, types and sizes
    /// must match the native layout byte for byte. Position, Status and Date are read straight from
    /// native memory, so any change to the struct shifts every later field. With sequential layout
    /// and default packing: Name uses bytes 0–12 (13), Alias uses 13–133 (121), Position is at 134,
    /// Status at 135, and Date at 136. Date is already 4-aligned there, so no padding is added and
    /// each record takes 140 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tagCheck_Status
    {
        /// <summary>
        /// NAME_LEN plus the terminating null. ByValTStr stops at the first null and truncates to
        /// SizeConst - 1 characters when marshalling back.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = VerbaAPI.NAME_LEN + 1)]
        public String Name;

        /// <summary>
        /// ALIAS_LEN plus the terminating null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = VerbaAPI.ALIAS_LEN + 1)]
        public String Alias;

        /// <summary>
        /// A single byte in native memory, located at offset 134 within the 140-byte record.
        /// </summary>
        public Byte Position;
        /// <summary>
        /// A single byte at offset 135. Its value is taken as the native library reports it and is
        /// not mapped to VerbaErrorCode here.
        /// </summary>
        public Byte Status;
        /// <summary>
        /// A 4-byte native field. It starts at offset 136, which is already 4-aligned, so no
        /// padding comes before it.
        /// </summary>
        public UInt32 Date;
    }
    /// <summary>
    /// Managed mirror of one native public-key directory entry. Every field is 1-byte aligned under
    /// the Ansi charset, so there is no padding. Each entry is 13 + 1 + 1 = 15 bytes, and
    /// consecutive entries in a native list are 15 bytes apart.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct tagSpr_List
    {
        /// <summary>
        /// 13 bytes, which is NAME_LEN plus the terminator, the same size as tagCheck_Status.Name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public String key_id;
        /// <summary>
        /// With CharSet.Ansi a char field marshals as one byte, not two. Changing the charset to
        /// Unicode would widen it and break the 15-byte entry size.
        /// </summary>
        public char key_type;
        /// <summary>
        /// Also marshalled as a single ANSI byte, for the same reason as key_type.
        /// </summary>
        public char key_status;
    }
}
