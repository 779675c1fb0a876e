/*
 * Encrypts and decrypts strings with AES, using a Base64 key from application settings and a
 * random IV stored after the ciphertext. ProcessMessageUtils signs XML messages. It parses the
 * message, picks a certificate thumbprint by participant ID, and resolves it from the certificate
 * stores, falling back to the first valid GOST certificate. It then signs the nested documents and
 * the whole Body payload through CryptoPro and puts the signed result back into Body. It can also
 * validate the certificate embedded in a signed message and build display labels for the available
 * GOST certificates. When enabled, copies of the message before and after signing are saved under
 * "in" and "out" folders beside the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Commons.Crypto.CryptoProUtils;
using Commons.Crypto.CryptoProUtils.CryptoAPI;
using Commons.XmlUtils;
using SignService.Model;

namespace SignService
{
    public static class Utils
    {
        /// <summary>
        /// Each call uses a fresh random IV. The result is the ciphertext followed by the 16-byte
        /// IV, which is the layout FromAes256 expects. Aes.Create defaults to CBC mode with PKCS7
        /// padding, so the ciphertext length is a multiple of 16.
        /// </summary>
        public static byte[] ToAes256(string src)
        {
            var aesAlg = Aes.Create();

            aesAlg.GenerateIV();

            // The decoded key length selects AES-128, -192 or -256; any other length makes this
            // setter throw.
            aesAlg.Key = Convert.FromBase64String(Properties.Settings.Default.key); 

            byte[] encrypted;
            var encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

            // Create the streams used for encryption.
            using (var msEncrypt = new MemoryStream())
            {
                using (var csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    // StreamWriter encodes the text as UTF-8 without a byte order mark, which
                    // matches the StreamReader used in FromAes256.
                    using (var swEncrypt = new StreamWriter(csEncrypt))
                    {
                        //Write all data to the stream.
                        swEncrypt.Write(src);
                    }
                }

                // This read must come after both inner usings close, because disposing the
                // CryptoStream writes the final padded block.
                encrypted = msEncrypt.ToArray();
            }

            // Return the encrypted bytes from the memory stream, with the IV appended
            return encrypted.Concat(aesAlg.IV).ToArray();
        }

        /// <summary>
        /// Reverses ToAes256 by taking the last 16 bytes as the IV and everything before them as
        /// ciphertext. For example, a 48-byte input gives IV bytes 32–47 and a 32-byte message. An
        /// empty array yields an empty string; any other input must be at least 16 bytes long.
        /// </summary>
        public static string FromAes256(byte[] shifr)
        {
            if (!shifr.Any())
                return string.Empty;

            byte[] iv = new byte[16];
            byte[] message = new byte[shifr.Length - 16];

            for (int i = shifr.Length - 16, j = 0; i < shifr.Length; i++, j++)
            {
                iv[j] = shifr[i];
            }

            for (int i = 0; i < (shifr.Length - 16); i++)
            {
                message[i] = shifr[i];
            }

            Aes myAes = Aes.Create();
            // This must be the same settings key that ToAes256 used, or the padding check on
            // reading fails with a CryptographicException.
            myAes.Key = Convert.FromBase64String(Properties.Settings.Default.key); 
            myAes.IV = iv;

            string text = "";

            // Create a decryptor to perform the stream transform.
            var decryptor = myAes.CreateDecryptor(myAes.Key, myAes.IV);

            // Create the streams used for decryption.
            using (var msDecrypt = new MemoryStream(message))
            {
                using (var csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (var srDecrypt = new StreamReader(csDecrypt))
                    {
                        // Read the decrypted bytes from the decrypting stream
                        // and place them in a string.
                        text = srDecrypt.ReadToEnd();
                    }
                }
            }

            return text;
        }
    }

    public class Utf8StringWriter : StringWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
    }

    public class ProcessMessageUtils
    {
        /// <summary>
        /// Returns the whole message with Body replaced by its signed content. It returns null when
        /// no certificate setting applies or when any step throws; the exception message is logged.
        /// </summary>
        public static string GetSignedMessage(string unsignedMessage, ConfigOptions startConfig)
        {
            try
            {
                XElement messageXml = XElement.Parse(unsignedMessage);

                // MessageType is searched among descendants at any depth by local name, ignoring
                // namespace; the first match only names the saved copies.
                string messageType = messageXml.Descendants().FirstOrDefault(x => x.Name.LocalName == "MessageType")?.Value;

                if (startConfig.SaveMassage)
                {
                    if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "in"))
                    {
                        Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "in");
                    }

                    // The file name is a "dd_MM_yy_HH_mm_ss_" timestamp followed by the type with
                    // dots replaced, so type "a.b" ends in "_a_b.xml". Without a MessageType the
                    // name ends in "unsignedMessage".
                    messageXml.Save(
                        $"{AppDomain.CurrentDomain.BaseDirectory}in\\{DateTime.Now.ToString("dd_MM_yy_HH_mm_ss_")}{messageType?.Replace('.', '_') ?? "unsignedMessage"}.xml");
                }

                // If ParticipantID is absent, this is null, and the lookup below then matches only
                // declarant entries whose IdDeclarant is null.
                string participiantId = messageXml.Descendants().FirstOrDefault(x => x.Name.LocalName == "ParticipantID")
                    ?.Value;

                // Unlike the searches above, Body must be a direct child of the root. If it is
                // missing, SignDocumentSafe dereferences null, and the catch turns that into a
                // null result.
                XElement bodyXml = messageXml.Elements().FirstOrDefault(x=>x.Name.LocalName == "Body");

                // Получаем сертификат для данного ID отправителя
                string selectedCertificate = startConfig.Declarants.FirstOrDefault(x => x.IdDeclarant == participiantId)
                    ?.Certificates;

                // Если сертификат не был найден для ID декларанта, то берем общий для всех сертификат
                selectedCertificate ??= startConfig.Declarants.FirstOrDefault(x => x.IdDeclarant == "")?.Certificates;

                // Если и тот сертификат не задан
                if (string.IsNullOrEmpty(selectedCertificate))
                {
                    Program.Logger.Error("Не найден сертификат для ID декларанта " + participiantId +
                                         ", общий для всех сертификат не задан");
                    return null;
                }

                // The setting is used as a thumbprint. A matched certificate outside its validity
                // period gives null, so SignDocument throws and this method returns null.
                var cert = GetSelectedCertData(selectedCertificate);

                XElement signedBodyXml = SignDocumentSafe(bodyXml, cert);

                // RemoveAll clears both the child nodes and the attributes of Body, so only its
                // name remains before the signed payload is added.
                bodyXml.RemoveAll();
                bodyXml.Add(signedBodyXml);

                if (startConfig.SaveMassage)
                {
                    if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "out"))
                    {
                        Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "out");
                    }

                    messageXml.Save(
                        $"{AppDomain.CurrentDomain.BaseDirectory}out\\{DateTime.Now.ToString("dd_MM_yy_HH_mm_ss_")}{messageType?.Replace('.', '_') ?? "signedMessage"}.xml");
                }

                return messageXml.ToString();
            }
            catch (Exception e)
            {
                // Parse errors, store errors and signing exceptions all end here as a null result
                // instead of propagating.
                Program.Logger.Error("Ошибка подписания");
                Program.Logger.Error(e?.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true when no step throws, including CryptoProUtils.CheckCertificateValidity,
        /// which checks the embedded certificate as of now and optionally its chain. Any exception
        /// is logged and yields false.
        /// </summary>
        public static bool CheckCertificate(string unsignedMessage, bool CheckTrustedChain)
        {
            try
            {
                XElement messageXml = XElement.Parse(unsignedMessage);

                XmlDocument xmlDoc = new XmlDocument
                {
                    PreserveWhitespace = true
                };
                // Only the first child element of Body is taken and serialized, so that it can be
                // reloaded as an XmlDocument for an XPath query with a namespace manager.
                var msgXml = messageXml.Elements().FirstOrDefault(x => x.Name.LocalName == "Body").Elements().First().ToString();

                var messageBytes = Encoding.UTF8.GetBytes(msgXml);

                using (var ms = new MemoryStream(messageBytes))
                    xmlDoc.Load(XmlReader.Create(ms));

                XmlNamespaceManager namespaces = Commons.XmlUtils.XmlUtils.InitNamespaces(xmlDoc, null);

                namespaces.AddNamespace("Signature", "http://www.w3.org/2000/09/xmldsig#");
                // The path looks two levels below the document element. This fits the XML-DSig
                // layout Signature/KeyInfo/X509Data/X509Certificate when the document element is
                // itself the Signature. A missing node throws inside the try.
                var certBytes = xmlDoc.DocumentElement.SelectSingleNode("./*/*/Signature:X509Certificate", namespaces).InnerText;
                var certificate = new X509Certificate2(Convert.FromBase64String(certBytes));

                CryptoProUtils.CheckCertificateValidity(certificate, DateTime.Now, CheckTrustedChain);

                return true;
            }
            catch (Exception e)
            {
                Program.Logger.Error("Проверка сертификата закончилась неудачей");
                Program.Logger.Error(e?.Message);
                Program.Logger.Error(e?.InnerException?.Message);
                return false;
            }
        }

        /// <summary>
        /// Searches every store name in every store location for the thumbprint and stops at the
        /// first store with a match. A match outside its NotBefore–NotAfter window returns null
        /// without falling back. A null thumbprint, or no match anywhere, falls back to the first
        /// certificate from GetGostCertificates, or null if there is none.
        /// </summary>
        public static byte[] GetSelectedCertData(string selectedCertificate)
        {
            X509Certificate2Collection foundCertificates = null;
            if (selectedCertificate != null)
            {
                foreach (StoreLocation location in Enum.GetValues(typeof(StoreLocation)))
                {
                    foreach (StoreName name in Enum.GetValues(typeof(StoreName)))
                    {
                        using X509Store store = new X509Store(name, location);
                        // The using declaration disposes the store at the end of each iteration,
                        // including when break leaves the loop.
                        store.Open(OpenFlags.ReadOnly);
                        // Because validOnly is false, Find does no chain or date filtering; the
                        // validity window is checked by hand below.
                        foundCertificates = store.Certificates.Find(X509FindType.FindByThumbprint, selectedCertificate,
                            false);
                        if (foundCertificates.Count > 0)
                        {
                            break;
                        }
                    }

                    if (foundCertificates.Count > 0)
                    {
                        break;
                    }
                }

                if (foundCertificates.Count > 0)
                {
                    if (foundCertificates[0].NotBefore > DateTime.Now || foundCertificates[0].NotAfter < DateTime.Now)
                    {
                        return null;
                    }

                    return foundCertificates[0].RawData;
                }
            }

            X509Certificate2Collection certs = GetGostCertificates();

            if (certs.Count == 0)
            {
                return null;
            }

            // GetGostCertificates already keeps only certificates inside their validity window, so
            // this repeats the check for the first entry with a fresh clock reading.
            if (certs[0].NotBefore > DateTime.Now || certs[0].NotAfter < DateTime.Now)
            {
                return null;
            }

            return certs[0].RawData;
        }

        /// <summary>
        /// Keeps certificates from every LocalMachine store that have a private key and a signature
        /// algorithm whose friendly name contains "ГОСТ" or "GOST". NotBefore &lt; now &lt;
        /// NotAfter must also hold, both strictly. A certificate found in several stores is added
        /// once per store. Any exception discards the partial result and returns an empty
        /// collection.
        /// </summary>
        private static X509Certificate2Collection GetGostCertificates()
        {
            try
            {
                X509Certificate2Collection filteredCertificates =
                    new X509Certificate2Collection();

                foreach (StoreName name in Enum.GetValues(typeof(StoreName)))
                {
                    using X509Store store = new X509Store(name, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);

                    foreach (var item in from c in store.Certificates.Cast<X509Certificate2>()
                                         where c.HasPrivateKey &&
                                               (c.SignatureAlgorithm.FriendlyName?.Contains("ГОСТ") == true
                                                || c.SignatureAlgorithm.FriendlyName?.Contains("GOST") == true)
                                         select new
                                         {
                                             c,
                                             isEffective = (DateTime.Compare(c.NotBefore, DateTime.Now) < 0)
                                         } into t
                                         where t.isEffective &&
                                               (DateTime.Compare(t.c.NotAfter, DateTime.Now) > 0)
                                         select t.c)
                    {
                        filteredCertificates.Add(item);
                    }
                }

                return filteredCertificates;
            }
            catch (Exception e)
            {
                Program.Logger.Error("Ошибка поиска сертификатов");
                Program.Logger.Error(e.Message);
                Program.Logger.Error(e.InnerException?.Message);
                return new X509Certificate2Collection();
            }
        }

        /// <summary>
        /// Returns (thumbprint, label) pairs. Certificates are sorted by Subject, and keying the
        /// dictionary by thumbprint collapses copies from different stores into one entry.
        /// </summary>
        public static List<Tuple<string, string>> GetCertificatesList()
        {
            var filteredCertificates = GetGostCertificates();

            var collection = filteredCertificates.OfType<X509Certificate2>();

            var bySubject = (from c in collection
                     select new Tuple<string, X509Certificate2>(c.Subject, c)).ToList();

            bySubject = bySubject.OrderBy(t => t.Item1).ToList();

            var byThumbprint = new Dictionary<string, X509Certificate2>();

            foreach (var kvp in bySubject)
            {
                string key = kvp.Item2.Thumbprint;
                byThumbprint[key] = kvp.Item2;
            }

            var result = byThumbprint.Select(x =>
            {
                // Subject is split on commas and semicolons and each token is trimmed. Each token
                // is then split at its first '='. Tokens without '=' are skipped, and a repeated
                // field keeps its last value.
                string[] tokens = (from part in x.Value.Subject.Split(new[] { ',', ';' },
                        StringSplitOptions.RemoveEmptyEntries)
                                   select part.Trim())
                                   .ToArray();

                var subjectFields = new Dictionary<string, string>();
                foreach (string token in tokens)
                {
                    int index = token.IndexOf('=');
                    if (index < 0)
                        continue;
                    subjectFields[token.Substring(0, index)] = token.Substring(index + 1);
                }

                // For example, SN=AAAA, G=BB, ИНН=12 gives "AAAA BB(12)". Adding CN=Q puts Q on a
                // new line, because the builder already holds 11 characters. With only CN=Q, the
                // label is "Q".
                var sb = new StringBuilder();
                if (subjectFields.ContainsKey("SN") && subjectFields.ContainsKey("G"))
                {
                    sb.Append(subjectFields["SN"] + " " + subjectFields["G"]);
                }

                if (subjectFields.ContainsKey("ИНН"))
                {
                    sb.Append($"({subjectFields["ИНН"]})");
                }

                if (subjectFields.ContainsKey("CN"))
                {
                    // The line break depends on length, not on which fields exist: a prefix of
                    // five characters or fewer, such as "A B", is followed by CN on the same line.
                    if (sb.Length > 5)
                        sb.AppendLine();
                    sb.Append(subjectFields["CN"]);
                }

                if (subjectFields.ContainsKey("1.2.643.100.4"))
                {
                    sb.Append($"({subjectFields["1.2.643.100.4"]})");
                }

                return new Tuple<string, string>(x.Key, sb.ToString());
            });

            return result.ToList();
        }
        
        /// <summary>
        /// Checks that the named CryptoPro provider is available before signing. Blank content is
        /// reported before a missing certificate. Every failure is logged and thrown, never
        /// returned as null.
        /// </summary>
        public static XElement SignDocument(XElement xDoc, byte[] certificateBytes = null)
        {
            var cryptoProInstalled = CryptoProUtils.CheckCryptoProProvider("Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider");
            if (cryptoProInstalled)
            {
                string xContent = xDoc?.ToString();
                if (!string.IsNullOrWhiteSpace(xContent) && certificateBytes != null)
                {
                    // Certificate checked as of today (no date given), with its trusted chain.
                    string xSignedContent = SignatureUtils.SignXMLDocument(xContent, certificateBytes, DateToCheck: null,
                        CheckTrustedChain: true);
                    if (string.IsNullOrEmpty(xSignedContent))
                    {
                        Program.Logger.Error("xml на выходе из подписи пуст");
                        throw new Exception($"Ошибка подписания. Внутренняя ошибка в библиотеке подписания.");
                    }

                    // The result is a new element parsed from text, not the input element, so
                    // callers must insert it where the original stood.
                    return XElement.Parse(xSignedContent);
                }
                if (string.IsNullOrWhiteSpace(xContent))
                {
                    Program.Logger.Error("Поданный на подпись xml пуст");
                    throw new Exception($"Ошибка подписания. Нечего подписывать");
                }

                Program.Logger.Error("Сертификат пуст.");
                throw new Exception($"Ошибка подписания. Нечем подписывать");
            }

            Program.Logger.Error("CryptoPro сломан! Подписать документ невозможно!");
            throw new Exception($"Подпись не удалась. Проверка криптопровайдера завершилась ошибкой");
        }

        /// <summary>
        /// Unwraps an enveloping signature. An element named Signature becomes a fresh copy of the
        /// first child element of its last Object child, and any other element is returned
        /// unchanged. A Signature without an Object, or an Object without a child element, throws.
        /// </summary>
        public static XElement RemoveSignature(XElement xDocument)
        {
            if (xDocument.Name.LocalName != "Signature") return xDocument;
            var xElement = xDocument.Elements().LastOrDefault(e => (e.Name.LocalName == "Object"));
            if (xElement == null)
            {
                throw new Exception("Xml document Signature not find element Object");
            }

            // Serializing and reparsing detaches the payload from the Signature tree, so the
            // returned element has no parent.
            var s = xElement.Elements()?.FirstOrDefault()
                ?.ToString(SaveOptions.DisableFormatting);

            if (string.IsNullOrEmpty(s))
            {
                throw new Exception("Element Object not find value");
            }

            return XElement.Parse(s);
        }

        /// <summary>
        /// Hoists prefixed namespace declarations from descendants to the root. For example,
        /// xmlns:p="u1" on a child moves to the root if the root has no p, is dropped if the root
        /// also binds p to "u1", and throws if the root binds p to "u2". Then each default xmlns on
        /// a descendant is removed if some root attribute has the same value; otherwise it throws.
        /// </summary>
        public static XElement CleanupXml(XElement xel)
        {
            var list =
                (from x in xel.Descendants().SelectMany(x => x.Attributes()
                    .Where(x1 => (x1.Name.NamespaceName == "http://www.w3.org/2000/xmlns/")))
                    select x).ToArray();
            foreach (var item in list)
            {
                if (xel.Attribute(item.Name) == null)
                {
                    // Adding an attribute that already has a parent adds a copy, so Add followed
                    // by Remove moves the declaration.
                    xel.Add(item);
                    item.Remove();
                }
                else if (xel.Attribute(item.Name).Value == item.Value) { item.Remove(); }
                else { throw new Exception("Error! Xml Document not valid!"); }
            }

            var xmlObject = xel.Descendants().SelectMany(x => x.Attributes().Where(x1 => x1.Name == XName.Get("xmlns", "")))
                .ToArray();

            foreach (var xmlns in xmlObject)
            {
                // The match is by value against any root attribute, including the declarations
                // hoisted above.
                var attr = xel.Attributes().FirstOrDefault(x => x.Value == xmlns.Value);
                if (attr == null) throw new Exception("Error! Xml Document not valid!");
                xmlns.Remove();
            }
            return xel;
        }

        /// <summary>
        /// Only an element named Body is processed, and only its first child is used; anything else
        /// is returned unchanged. Existing signatures are unwrapped, nested documents are signed
        /// first, and the whole payload is signed last, so the outer signature covers the newly
        /// signed inner ones.
        /// </summary>
        public static XElement SignDocumentSafe(XElement doc, byte[] cert)
        {
            if (doc.Name.LocalName == "Body")
            {
                doc = doc.Elements().First();
                doc = RemoveSignature(doc);
                // The nested targets are the parents of any Signature left inside the unwrapped
                // payload, and each parent's first child is re-signed. If there are none, the
                // parents of elements with a DocumentModeID attribute are used instead.
                var signatureList = doc.Descendants().Where(x => x.Name.LocalName == "Signature")
                    ?.Select(x => x.Parent).ToList();

                if (signatureList?.Count == 0)
                {
                    signatureList = doc.Descendants().Where(x => x.Attribute("DocumentModeID") != null)
                        ?.Select(x => x.Parent).ToList();
                }

                foreach (var el in signatureList)
                {
                    var toSign = el.Elements().First();
                    toSign = RemoveSignature(toSign);

                    // RemoveAll also drops the parent's attributes, so the freshly signed element
                    // becomes its only content.
                    el.RemoveAll();
                    el.Add(SignDocument(toSign, cert));
                }

                // Namespace cleanup runs only when no nested document was signed, so it leaves
                // freshly signed inner content untouched.
                if (signatureList?.Count == 0)
                {
                    doc = CleanupXml(doc);
                }

                if (doc != null)
                {
                    doc = SignDocument(doc, cert);
                }
            }

            return doc;
        }
    }
}
