// Commons.Crypto in short: an XML document signed with a GOST certificate and checked (CryptoPro CSP),
// then a buffer encrypted for a Verba recipient and decrypted.
// Arguments: <certificate file, in the My store with its private key> <Verba secret key folder> <Verba public key directory>
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Commons.Crypto.CryptoProUtils.CryptoAPI;
using Commons.Crypto.Verba;

var certificate = X509CertificateLoader.LoadCertificateFromFile(args[0]);
string signed = SignatureUtils.SignXMLDocument("<Document xmlns=\"urn:example\"><Text>Hello, CryptoPro</Text></Document>", certificate.RawData);
Console.WriteLine($"Signed by {certificate.Subject}: {signed.Length} characters");
Console.WriteLine($"Checked: {SignatureUtils.VerifyXMLSignature(signed)}");

using var verba = new VerbaCrypto(args[1], args[2]);
string recipient = verba.GetCurrID(true);
byte[] encrypted = verba.EncryptBuffer(Encoding.UTF8.GetBytes("Hello, Verba"), args[2], new[] { recipient });
Console.WriteLine($"Encrypted for {recipient}: {encrypted.Length} bytes");
Console.WriteLine($"Decrypted: {Encoding.UTF8.GetString(verba.DecryptBuffer(encrypted, recipient, args[2]))}");
