#region Using directives
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Commons.XmlUtils;
#endregion

namespace Commons.Crypto.Verba
{
  /// <summary>
  /// Структура, содержащая информацию о количестве ключей пользователя.
  /// </summary>
  public struct SIGN_INFO
  {
    /// <summary>
    /// Номер, назначенный пользователем.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string nump; /* [out] номер, назначенный пользователем */

    /// <summary>
    /// Регистрационный номер.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
    public string reg_num; /* [out] регистрационный номер */
  }

  /// <summary>
  /// Структура, содержащая информацию о количестве ключей и их состоянии для пользователя.
  /// </summary>
  public struct USR_KEYS_INFO
  {
    /// <summary>
    /// Сквозной номер.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
    public string num;

    /// <summary>
    /// Номер, назначенный пользователем.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
    public string nump;

    /// <summary>
    /// Состояние ключа.
    /// </summary>
    public UInt16 keys_status;

    /// <summary>
    /// Старший байт версии формата ключей.
    /// </summary>
    public byte version_high;

    /// <summary>
    /// Младший байт версии формата ключей.
    /// </summary>
    public byte version_low;

    /// <summary>
    /// SlotNumber ключа. Число 0xFFFFFFFF если слот неопределен.
    /// </summary>
    public UInt32 KeySlotNumber;
  }
}
