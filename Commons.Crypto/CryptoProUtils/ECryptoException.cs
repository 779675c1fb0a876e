/*
 * Common base for this library's crypto errors such as ESignatureNotValid and EDocumentNotSigned;
 * it adds no members.
 */
namespace Commons.Crypto.CryptoProUtils
{
  using System;

  public class ECryptoException : Exception
  {
    public ECryptoException() : base()
    {
    }

    public ECryptoException(string Message) : base(Message)
    {
    }

    public ECryptoException(string Message, Exception InnerException) : base(Message, InnerException)
    {
    }
  }
}
