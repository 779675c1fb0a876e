/*
 * Signals a failed certificate lookup as an ECryptoException; it has only a message constructor.
 */
namespace Commons.Crypto.CryptoProUtils
{
# pragma warning disable 1591
  public class ENoCertificateFound : ECryptoException
  {
    public ENoCertificateFound(string message) : base(message)
    {
    }
  }
# pragma warning restore 1591
}
