/*
 * Reports an unreadable or malformed document; it derives from Exception directly, so catching
 * ECryptoException does not catch it.
 */
namespace Commons.Crypto.CryptoProUtils
{
  using System;

  public class EDocumentBadFormed : Exception
  {
    public EDocumentBadFormed() : base()
    {
    }

    public EDocumentBadFormed(string message) : base(message)
    {
    }

    public EDocumentBadFormed(string message, Exception innerException) : base(message, innerException)
    {
    }
  }
}
