/*
 * Signals an invalid certificate as an ECryptoException, with or without an inner exception.
 */
namespace Commons.Crypto.CryptoProUtils
{
  using System;

  public class ECertificatNotValid : ECryptoException
  {
    public ECertificatNotValid(string Message) : base(Message)
    {
    }

    public ECertificatNotValid(string Message, Exception InnerException) : base(Message, InnerException)
    {
    }
  }
}
