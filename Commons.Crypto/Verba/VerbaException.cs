using System;
using System.Reflection;

namespace Commons.Crypto.Verba
{
    /// <summary>
    /// Текстовое описание кода ошибки Verba
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ErrorDescriptionAttribute : Attribute
    {
        public ErrorDescriptionAttribute(string Description)
        {
            this.Description = Description;
        }

        public string Description { get; }
    }

    /// <summary>
    /// Ошибка вызова библиотеки Verba: код возврата и его описание в сообщении
    /// </summary>
    public class VerbaException : Exception
    {
        public VerbaException(ushort Code) : base(GetDescription((VerbaErrorCode)Code))
        {
            ErrorCode = (VerbaErrorCode)Code;
        }

        public VerbaErrorCode ErrorCode { get; }

        /// <summary>
        /// Описание кода из ErrorDescription; у кода без имени в перечислении его нет
        /// </summary>
        public static string GetDescription(VerbaErrorCode Code)
        {
            var description = typeof(VerbaErrorCode).GetField(Code.ToString())?.GetCustomAttribute<ErrorDescriptionAttribute>();
            return description?.Description ?? $"Неизвестная ошибка Verba (код {(ushort)Code}).";
        }
    }
}
