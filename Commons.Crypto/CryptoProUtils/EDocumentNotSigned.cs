/*
 * Signals input that is not a signature container; VerifyXMLSignature raises it when the root is
 * outside the xmldsig namespace.
 */
namespace Commons.Crypto.CryptoProUtils
{
  using System;

# pragma warning disable 1591
  public class EDocumentNotSigned : ECryptoException
  {
    public EDocumentNotSigned() : base()
    {
    }

    public EDocumentNotSigned(string messsage) : base(messsage)
    {
    }

    public EDocumentNotSigned(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
# pragma warning restore 1591
}
