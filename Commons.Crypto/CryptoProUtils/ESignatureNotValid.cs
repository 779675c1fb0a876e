/*
 * Signals a digest or signature mismatch found in verification; VerifyXMLSignature raises it, then
 * rewraps it as EDocumentBadFormed.
 */
namespace Commons.Crypto.CryptoProUtils
{
  using System;

# pragma warning disable 1591
  public class ESignatureNotValid : ECryptoException
  {
    public ESignatureNotValid() : base()
    {
    }

    public ESignatureNotValid(string message) : base(message)
    {
    }

    public ESignatureNotValid(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
# pragma warning restore 1591
}
