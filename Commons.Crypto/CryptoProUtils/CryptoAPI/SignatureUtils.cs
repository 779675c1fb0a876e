/*
 * Signs and verifies XML documents with CryptoPro CSP by wrapping the source root element in an
 * XML-DSig Signature envelope built from SIGNATURE_TEMPLATE. Signing first finds the caller's
 * certificate in the store. It then picks digest and signature URIs and a provider from the
 * certificate's public-key hash OID, and fills the envelope in a fixed order: certificate, Object
 * digest, KeyInfo digest, and last the signature over SignedInfo. Every digest and the signature
 * are taken over text from XMLSignatureNormalizer.NormalizeXMLDocument. Verification repeats that
 * normalization, checks structure, digests, certificate and signature, and returns the embedded
 * document. The string overloads only convert through UTF-8 around the byte overloads.
 */
namespace Commons.Crypto.CryptoProUtils.CryptoAPI
{
  using Commons.Crypto.MSCryptoAPI;
  using Commons.XmlUtils;
  using System;
  using System.Linq;
  using System.Security.Cryptography.X509Certificates;
  using System.Xml;

  /// <summary>
  /// Утилиты для работы с подписанными документами на основе CryptoPro CSP 5.0
  /// </summary>
  public static class SignatureUtils
  {
    /// <summary>
    /// Шаблон для подписи документов.
    /// </summary>
    public const string SIGNATURE_TEMPLATE =
      "<Signature xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.w3.org/2000/09/xmldsig#\">" +
        "<SignedInfo>" +
          "<CanonicalizationMethod Algorithm=\"urn:xml-dsig:transformation:v1.1\"/>" +
          "<SignatureMethod Algorithm=\"%SIGNATUREMETHOD_ALGORITHM%\"/>" +
          "<Reference URI=\"#KeyInfo\">" +
            "<Transforms>" +
              "<Transform Algorithm=\"urn:xml-dsig:transformation:v1.1\"/>" +
            "</Transforms>" +
            "<DigestMethod Algorithm=\"%DIGESTMETHOD_ALGORITHM%\"/>" +
            "<DigestValue/>" +
          "</Reference>" +
          "<Reference URI=\"#Object\">" +
            "<Transforms>" +
              "<Transform Algorithm=\"urn:xml-dsig:transformation:v1.1\"/>" +
            "</Transforms>" +
            "<DigestMethod Algorithm=\"%DIGESTMETHOD_ALGORITHM%\"/>" +
            "<DigestValue/>" +
          "</Reference>" +
        "</SignedInfo>" +
        "<SignatureValue/>" +
        "<KeyInfo Id=\"KeyInfo\">" +
          "<X509Data>" +
            "<X509Certificate/>" +
          "</X509Data>" +
        "</KeyInfo>" +
        "<Object Id=\"Object\">%OBJECT%</Object>" +
      "</Signature>";

    // Поиск и заполнение заданного узла
    private static XmlNode SearchAndSet(XmlDocument MasterDocument, XmlNamespaceManager NamespaceManager, string xPathQuery, string nodeValue)
    {
      // The XPath is evaluated against the document element, so queries start from the Signature
      // root, e.g. "./Signature:SignatureValue", and need the "Signature" prefix registered in
      // NamespaceManager.
      XmlNode node = MasterDocument.DocumentElement.SelectSingleNode(xPathQuery, NamespaceManager);
      if (node == null)
      {
        // A missing target means the envelope does not have the expected shape, and signing stops
        // here instead of leaving an empty slot.
        throw new Exception(string.Format("В содержимом узла \"{0}\" отсутствует узел, соответствующий xPath - выражению \"{1}\"",
                    MasterDocument.DocumentElement.Name,
                    xPathQuery));
      }

      // Setting InnerText replaces the node's content with one text node; the template nodes are
      // empty, so the value simply fills them.
      node.InnerText = nodeValue;
      return node;
    }

    /// <summary>
    /// Подписывает заданный документ заданным сертификатом, возвращает строку подписанного документа
    /// </summary>
    /// <param name="DocumentSource">Подписываемый документ</param>
    /// <param name="CertificateSource">Сертификат</param>
    /// <param name="DateToCheck">Дата актуальности проверки. По умолчанию - сегодня</param>
    /// <param name="CheckTrustedChain">Подлежит проверке наличие доверительной цепочки</param>
    /// <returns>Подписанный документ в виде строки</returns>
    public static string SignXMLDocument(string DocumentSource, byte[] CertificateSource, DateTime? DateToCheck = null, bool CheckTrustedChain = true)
    {
      // Text is encoded to UTF-8 on the way in, and the signed bytes, written without a byte order
      // mark, are decoded as UTF-8 on the way out.
      return System.Text.Encoding.UTF8.GetString(SignXMLDocument(System.Text.Encoding.UTF8.GetBytes(DocumentSource), CertificateSource, DateToCheck, CheckTrustedChain));
    }

    /// <summary>
    /// Подписывает заданный документ заданным сертификатом, возвращает байтовый массив подписанного документа
    /// </summary>
    /// <param name="DocumentSource">Подписываемый документ</param>
    /// <param name="CertificateSource">Сертификат</param>
    /// <param name="DateToCheck">Дата актуальности проверки. По умолчанию - сегодня</param>
    /// <param name="CheckTrustedChain">Подлежит проверке наличие доверительной цепочки</param>
    /// <returns>Подписанный документ в виде массива байт</returns>
    public static byte[] SignXMLDocument(byte[] DocumentSource, byte[] CertificateSource, DateTime? DateToCheck = null, bool CheckTrustedChain = true)
    {
      // This check always names the GOST R 34.10-2001 provider, before the certificate is loaded;
      // the provider that matches the certificate's algorithm is chosen later in the switch.
      if (!CryptoProUtils.CheckCryptoProProvider("Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider"))
      {
        throw new Exception("Система CryptoPro CSP не установлена или повреждена");
      }

      // The caller's bytes serve to compute a thumbprint and are what gets embedded in
      // X509Certificate; the certificate that actually signs is the store copy found next.
      X509Certificate2 srcCert = new X509Certificate2(CertificateSource);
      GC.SuppressFinalize(srcCert);

      // Lookup by thumbprint requires the certificate to be installed where
      // GetCertificateFromStorage searches. It is then checked for DateToCheck, which defaults to
      // today, with the chain check controlled by CheckTrustedChain.
      X509Certificate2 cryptCert = CryptoProUtils.GetCertificateFromStorage(X509FindType.FindByThumbprint, srcCert.Thumbprint, out _);
      GC.SuppressFinalize(cryptCert);

      // Проверим наличие сертификата в хранилище.
      CryptoProUtils.CheckCertificateValidity(cryptCert, DateToCheck ?? DateTime.Today, CheckTrustedChain);

      // cryptCtx is filled by BeginCryptSession and passed by reference to MakeSignature; release
      // decides whether the finally block ends the session.
      IntPtr cryptCtx = IntPtr.Zero;
      bool release;
      CryptoProUtils.BeginCryptSession(cryptCert, ref cryptCtx, out release);

      try
      {
        // Определим алгоритм хэширования для выбранного сертификата     
        string hashAlg = CryptoProUtils.GetPublicKeyHashAlgorithm(cryptCert);
        string strDigestAlg = null;
        string strSignatureAlg = null;
        string cpProv = null;
        int hashAlgorithmId = 0;
        int provType = 0;
        // The public-key hash OID selects one consistent set of digest URI, signature URI,
        // provider name, provider type and hash algorithm id. Example: the GOST R 34.11-2012
        // 256-bit OID yields the gostr34112012-256 digest URI, PROV_GOST_2012_256 and
        // CALG_GR3411_2012_256.
        switch (hashAlg)
        {
          case CryptoProAPI.szOID_CP_GOST_R3411_12_256:
            strDigestAlg = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256";
            strSignatureAlg = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256";
            provType = CryptoProAPI.PROV_GOST_2012_256;
            cpProv = "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider";
            hashAlgorithmId = CryptoProAPI.CALG_GR3411_2012_256;
            break;

          case CryptoProAPI.szOID_CP_GOST_R3411_12_512:
            strDigestAlg = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512";
            strSignatureAlg = "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512";
            provType = CryptoProAPI.PROV_GOST_2012_512;
            cpProv = "Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider";
            hashAlgorithmId = CryptoProAPI.CALG_GR3411_2012_512;
            break;

          // Any other OID, not only the 2001 one, falls back to the GOST R 34.10-2001 set, so an
          // unexpected algorithm is not rejected here.
          default:
            strDigestAlg = "http://www.w3.org/2001/04/xmldsig-more#gostr3411";
            strSignatureAlg = "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411";
            provType = CryptoProAPI.PROV_GOST_2001_DH;
            cpProv = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
            hashAlgorithmId = CryptoProAPI.CALG_GR3411;
            break;
        }

        // Создание и инициализация объекта подписи для указанного документа.
        XmlDocument xmlSignature;
        XmlNamespaceManager xmlSignatureNSManager;
        // Загрузка всего документа с полным изменением структуры.
        try
        {
          var docToSign = new XmlDocument
          {
            PreserveWhitespace = true
          };
          docToSign.Load(XmlReader.Create(new System.IO.MemoryStream(DocumentSource)));

          // String.Replace substitutes every occurrence, so the digest URI lands in both Reference
          // elements. Only the root element's OuterXml is embedded; a declaration, comments or
          // instructions outside the root are dropped.
          string signatureXml = SIGNATURE_TEMPLATE
                        .Replace("%DIGESTMETHOD_ALGORITHM%", strDigestAlg)
                        .Replace("%SIGNATUREMETHOD_ALGORITHM%", strSignatureAlg)
                        .Replace("%OBJECT%", docToSign.DocumentElement.OuterXml);


          xmlSignature = new XmlDocument
          {
            PreserveWhitespace = true
          };
          // Re-parsing the filled template yields one DOM with the source root as the child of
          // Object. An embedded element without its own default namespace declaration therefore
          // falls into the template's xmldsig namespace.
          xmlSignature.Load(new System.IO.StringReader(signatureXml));
          xmlSignatureNSManager = xmlSignature.InitNamespaces();
          // The explicit "Signature" prefix is what every later XPath query uses to reach xmldsig
          // elements, since XPath 1.0 cannot match a default namespace without a prefix.
          xmlSignatureNSManager.AddNamespace("Signature", "http://www.w3.org/2000/09/xmldsig#");
        }
        catch (Exception ex)
        {
          // Any parse or template failure, including invalid XML in DocumentSource, is reported as
          // EDocumentBadFormed with the original exception kept as inner.
          throw new EDocumentBadFormed("Не могу загрузить документ для подписи: " + ex.Message, ex);
        }

        // Совмещение и формирование полной структуры документа. Работы по внедрению неймспейсов
        SearchAndSet(xmlSignature,
                xmlSignatureNSManager,
                // Документ подписи имеет Namespace = "http://www.w3.org/2000/09/xmldsig#"
                @"./*/*/Signature:X509Certificate",
                Convert.ToBase64String(CertificateSource)); // Установим сертификат клиента

        // Order matters. The certificate is placed first because the KeyInfo digest covers it, and
        // both Reference digests must be filled before SignatureValue, whose input is the
        // SignedInfo that contains them. This digest is the Base64 hash of the normalized Object
        // element.
        SearchAndSet(xmlSignature,
                xmlSignatureNSManager,
                // Документ подписи имеет Namespace = "http://www.w3.org/2000/09/xmldsig#"
                @"./Signature:SignedInfo/Signature:Reference[@URI=""#Object""]/Signature:DigestValue",
                Convert.ToBase64String(CryptoProUtils.GetHashValue(
                    XMLSignatureNormalizer.NormalizeXMLDocument(
                        xmlSignature.DocumentElement.
                            SelectSingleNode("./Signature:Object", xmlSignatureNSManager).OuterXml),
                    cpProv, provType, hashAlgorithmId))); // Установим хэш объекта подписи

        // KeyInfo is hashed only after X509Certificate holds the Base64 certificate, because
        // verification hashes the filled KeyInfo and compares against this value.
        SearchAndSet(xmlSignature,
                xmlSignatureNSManager,
                // Документ подписи имеет Namespace = "http://www.w3.org/2000/09/xmldsig#"
                @"./Signature:SignedInfo/Signature:Reference[@URI=""#KeyInfo""]/Signature:DigestValue",
                Convert.ToBase64String(CryptoProUtils.GetHashValue(
                    XMLSignatureNormalizer.NormalizeXMLDocument(
                        xmlSignature.DocumentElement.
                            SelectSingleNode("./Signature:KeyInfo", xmlSignatureNSManager).OuterXml),
                    cpProv, provType, hashAlgorithmId))); // Установим хэш объекта KeyInfo


        // The signature is computed last, over the UTF-8 bytes of the normalized SignedInfo that
        // now contains both digests, using the store certificate and the session context opened
        // above.
        SearchAndSet(xmlSignature,
                xmlSignatureNSManager,
                // Документ подписи имеет Namespace = "http://www.w3.org/2000/09/xmldsig#"
                @"./Signature:SignatureValue",
                Convert.ToBase64String(CryptoProUtils.MakeSignature(
                    System.Text.Encoding.UTF8.GetBytes(
                        XMLSignatureNormalizer.NormalizeXMLDocument(
                            xmlSignature.DocumentElement.
                                SelectSingleNode("./Signature:SignedInfo", xmlSignatureNSManager).OuterXml)), cryptCert, DateTime.Now, true, ref cryptCtx))); // Установим дайджест подписанной инфы

        // Сохраняем подписанный документ.
        using (System.IO.MemoryStream outStream = new System.IO.MemoryStream())
        {
          // UTF8Encoding(false) writes no byte order mark, so the output bytes start directly with
          // the XML declaration.
          XmlWriter xw = XmlWriter.Create(outStream, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), CloseOutput = true });
          xmlSignature.Save(xw);
          // Both flushes must happen before ToArray, otherwise buffered writer output would be
          // missing from the returned bytes.
          xw.Flush();
          outStream.Flush();

          return outStream.ToArray();
        }
      }
      finally
      {
        // Runs on success and on exceptions alike, and ends the session only when
        // BeginCryptSession reported that it should be released.
        if (release)
        {
          CryptoProUtils.EndCryptSession(ref cryptCtx);
        }
      }
    }


    /// <summary>
    /// Получает строку подписи для заданного документа
    /// </summary>
    /// <param name="DocumentSource">Подписываемый документ</param>
    /// <param name="CertificateSource">Сертификат</param>
    /// <param name="DateToCheck">Дата актуальности проверки. По умолчанию - сегодня</param>
    /// <param name="CheckTrustedChain">Подлежит проверке наличие доверительной цепочки</param>
    /// <returns>Строку подписи</returns>
    public static byte[] GetSignXMLDocument(string DocumentSource, byte[] CertificateSource, DateTime? DateToCheck = null, bool CheckTrustedChain = true)
    {
      // Performs the same provider check, thumbprint lookup and validity check as signing, but
      // opens no session and builds no envelope; the signature bytes come entirely from
      // CryptoProUtils.SignFile over the text.
      if (!CryptoProUtils.CheckCryptoProProvider("Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider"))
      {
        throw new Exception("Система CryptoPro CSP не установлена или повреждена");
      }

      // Загрузим из документа инфу о сертификате
      X509Certificate2 certDocSource = new X509Certificate2(CertificateSource);
      GC.SuppressFinalize(certDocSource);

      // Ищем сертификат в хранилище
      var cryptCert = CryptoProUtils.GetCertificateFromStorage(X509FindType.FindByThumbprint, certDocSource.Thumbprint, out _);

      // Проверим наличие сертификата в хранилище.
      CryptoProUtils.CheckCertificateValidity(cryptCert, DateToCheck ?? DateTime.Today, CheckTrustedChain);

      return CryptoProUtils.SignFile(DocumentSource, cryptCert, false, true, null);
    }

    /// <summary>
    /// Проверяет подпись в заданном документе, возвращает строку подписанного документа
    /// </summary>
    /// <param name="SourceDocument">Подписанный документ</param>
    /// <param name="DateToCheck">Дата актуальности проверки. По умолчанию - сегодня</param>
    /// <param name="CheckTrustedChain">Подлежит проверке наличие доверительной цепочки</param>
    /// <returns>Строку подписанного документа</returns>
    public static string VerifyXMLSignature(string SourceDocument, DateTime? DateToCheck = null, bool CheckTrustedChain = true)
    {
      // Mirrors the string signing overload. When Object holds no element, the byte overload
      // returns null and GetString then throws ArgumentNullException.
      return System.Text.Encoding.UTF8.GetString(VerifyXMLSignature(System.Text.Encoding.UTF8.GetBytes(SourceDocument), DateToCheck, CheckTrustedChain));
    }

    /// <summary>
    /// Проверяет подпись в заданном документе, возвращает байтовый массив подписанного документа
    /// </summary>
    /// <param name="DocumentSource">Подписанный документ</param>
    /// <param name="DateToCheck">Дата актуальности проверки. По умолчанию - сегодня</param>
    /// <param name="CheckTrustedChain">Подлежит проверке наличие доверительной цепочки</param>
    /// <returns>Байтовый массив подписанного документа</returns>
    public static byte[] VerifyXMLSignature(byte[] DocumentSource, DateTime? DateToCheck = null, bool CheckTrustedChain = true)
    {
      X509Certificate2 signerCert = null;
      var srcDoc = new XmlDocument
      {
        PreserveWhitespace = true
      };
      // Everything up to the return is inside one try, so every failure below, including
      // EDocumentNotSigned and ESignatureNotValid, leaves this method as EDocumentBadFormed with
      // the original as InnerException.
      try
      {
        // Загружаем документ
        using (System.IO.MemoryStream srcStream = new System.IO.MemoryStream(DocumentSource))
        {
          srcDoc.Load(XmlReader.Create(srcStream));
        }

        // Проверяем подпись.
        XmlNamespaceManager currentNSMgr = srcDoc.InitNamespaces();
        currentNSMgr.AddNamespace("Signature", "http://www.w3.org/2000/09/xmldsig#");

        // Only the root's namespace is required to be xmldsig; its local name is not checked.
        if (srcDoc.DocumentElement.NamespaceURI != "http://www.w3.org/2000/09/xmldsig#")
        {
          throw new EDocumentNotSigned("Документ не является криптоконтейнером - ожидается элемент \"Signature\"");
        }

        // Определяем используемый алгоритм хэширования

        string currentHashAlg = "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411";
        // SignatureMethod is looked up under any child of the root; if it is absent or its
        // Algorithm is empty, the GOST R 34.10-2001 URI assigned above is used.
        XmlNode currentHashAlgNode = srcDoc.DocumentElement.SelectSingleNode("./*/Signature:SignatureMethod/@Algorithm", currentNSMgr);
        if (currentHashAlgNode != null && !string.IsNullOrEmpty(currentHashAlgNode.Value))
        {
          currentHashAlg = currentHashAlgNode.Value;
        }

        string cpProv = null;
        int provType = 0;
        int hashAlgorithmId = 0;
        // Both digest URIs and combined signature URIs are accepted and map to the same provider
        // sets used when signing. E.g. "...gostr34102012-gostr34112012-512" selects the Strong
        // provider and CALG_GR3411_2012_512; anything else is rejected.
        switch (currentHashAlg)
        {
          // Устанавливаем провайдер по умолчанию (для совместимости с ГОСТ Р 34.11-1994).
          case "http://www.w3.org/2001/04/xmldsig-more#gostr3411":
          case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr3411":
          case "http://www.w3.org/2001/04/xmldsig-more#gostr34102001-gostr3411":
            hashAlgorithmId = CryptoProAPI.CALG_GR3411;
            cpProv = "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider";
            provType = CryptoProAPI.PROV_GOST_2001_DH;
            break;
          case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-256":
          case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-256":
            hashAlgorithmId = CryptoProAPI.CALG_GR3411_2012_256;
            cpProv = "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider";
            provType = CryptoProAPI.PROV_GOST_2012_256;
            break;
          case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34112012-512":
          case "urn:ietf:params:xml:ns:cpxmlsec:algorithms:gostr34102012-gostr34112012-512":
            hashAlgorithmId = CryptoProAPI.CALG_GR3411_2012_512;
            cpProv = "Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider";
            provType = CryptoProAPI.PROV_GOST_2012_512;
            break;
          default:
            throw new Exception("Недопустимый SignatureMethod Algorithm" + currentHashAlg);
        }

        // Есть ли cryptoPro ???
        if (!CryptoProUtils.CheckCryptoProProvider(cpProv))
        {
          // Unlike signing, the provider checked here is the one the document's algorithm needs.
          throw new Exception(string.Format("Система CryptoPro CSP не установлена или повреждена ({0})", cpProv));
        }

        // Подпись может состоять только из двух узлов <Reference>              
        if (srcDoc.DocumentElement.SelectNodes("./*/Signature:Reference", currentNSMgr).Count != 2)
        {
          // References are counted under any child of the root, and exactly two must exist,
          // matching the template's KeyInfo and Object references.
          throw new Exception(string.Format("Ошибка структуры документа: в содержимом узла \"{0}\" элемент \"Reference\" должен присутствовать дважды",
                          srcDoc.DocumentElement.Name));
        }

        // Нужно проверить количество трансформаций в подписи Должно быть дважды по одному в каждом узле Reference
        XmlNodeList transforms = srcDoc.DocumentElement.SelectNodes("./*/*/Signature:Transforms/Signature:Transform", currentNSMgr);
        // Exactly two Transform elements may appear across all References, and each must name the
        // v1.1 transformation. The attribute only gates acceptance; the same normalizer is applied
        // either way.
        if (transforms.Count != 2)
        {
          throw new Exception(string.Format("Ошибка структуры документа: в содержимом узла \"{0}\" элемент \"Transform\" должен присутствовать дважды",
                          srcDoc.DocumentElement.Name));
        }

        foreach (XmlNode transform in transforms)
        {
          XmlAttribute transformAlg = transform.SelectSingleNode("@Algorithm", currentNSMgr) as XmlAttribute;
          if (transformAlg == null)
          {
            throw new Exception("Не найден атрибут - описатель алгоритма");
          }
          if (transformAlg.Value != "urn:xml-dsig:transformation:v1.1")
          {
            throw new Exception("Недопустимый спецификатор алгоритма трансформации: " + transformAlg.Value);
          }
        }

        // Сверяем URI в заголовке подписи и название объекта подписи в документе
        foreach (XmlNode uriNode in srcDoc.DocumentElement.SelectNodes("./*/Signature:Reference/@URI", currentNSMgr))
        {
          string itm = uriNode.InnerText;

          if (string.IsNullOrEmpty(itm))
          {
            throw new Exception("В узле ссылки \"Reference\" отсутствует идентификатор URI");
          }

          // Remove(0, 1) drops the leading '#' of the reference: "#KeyInfo" becomes "KeyInfo". The
          // next query then requires a root child element named KeyInfo whose Id is also KeyInfo.
          itm = itm.Remove(0, 1);
          if (srcDoc.DocumentElement.SelectSingleNode(string.Format("./Signature:{0}[@Id=\"{0}\"]", itm), currentNSMgr) == null)
          {
            throw new Exception(string.Format("Элементу \"#{0}\" не соответствует тэг \"{0}\"", itm));
          }
        }

        // KeyInfo is hashed exactly as at signing time: its OuterXml is normalized, hashed with
        // the chosen provider and Base64-encoded. The comparison is on Base64 strings, so a
        // DigestValue with extra whitespace does not match.
        string calcHashValue = Convert.ToBase64String(CryptoProUtils.GetHashValue(
                                                            XMLSignatureNormalizer.NormalizeXMLDocument(
                                                                srcDoc.DocumentElement.SelectSingleNode("./Signature:KeyInfo", currentNSMgr).OuterXml),
                                                            cpProv, provType, hashAlgorithmId));

        // Проверяем хэш KeyInfo в подписи
        string strHashValue = srcDoc.DocumentElement.
            SelectSingleNode("./Signature:SignedInfo/Signature:Reference[@URI=\"#KeyInfo\"]/Signature:DigestValue", currentNSMgr).InnerText;

        if (calcHashValue != strHashValue)
        {
          throw new ESignatureNotValid("Дайджест элемента \"KeyInfo\" не соответсвует рассчитанному");
        }

        // Object is checked after KeyInfo in the same way, so any change inside the embedded
        // document shows up here.
        calcHashValue = Convert.ToBase64String(CryptoProUtils.GetHashValue(
                                                        XMLSignatureNormalizer.NormalizeXMLDocument(
                                                            srcDoc.DocumentElement.SelectSingleNode("./Signature:Object", currentNSMgr).OuterXml),
                                                        cpProv, provType, hashAlgorithmId));

        // Проверяем хэш Object в подписи
        strHashValue = srcDoc.DocumentElement.
            SelectSingleNode("./Signature:SignedInfo/Signature:Reference[@URI=\"#Object\"]/Signature:DigestValue", currentNSMgr).InnerText;

        if (calcHashValue != strHashValue)
        {
          throw new ESignatureNotValid("Дайджест элемента \"Object\" не соответствует рассчитанному");
        }

        // Получаем значение подписи
        byte[] dataSignature = Convert.FromBase64String(srcDoc.DocumentElement.SelectSingleNode("./Signature:SignatureValue", currentNSMgr).InnerText);

        // Загружаем сертификат подписанта
        signerCert = new X509Certificate2(Convert.FromBase64String(srcDoc.DocumentElement.SelectSingleNode("./*/*/Signature:X509Certificate", currentNSMgr).InnerText));
        GC.SuppressFinalize(signerCert);

        // SignedInfo is normalized the same way the signer normalized it before MakeSignature, so
        // VerifyFileParts sees the same text that was signed.
        string signedInfo = XMLSignatureNormalizer.NormalizeXMLDocument(srcDoc.DocumentElement.SelectSingleNode("./Signature:SignedInfo", currentNSMgr).OuterXml);
        // The embedded certificate, not a store copy, is validated for DateToCheck (today by
        // default) before the signature value is checked against it.
        CryptoProUtils.CheckCertificateValidity(signerCert, DateToCheck ?? DateTime.Today, CheckTrustedChain);
        if (!CryptoProUtils.VerifyFileParts(dataSignature, signedInfo, ref signerCert))
        {
          throw new ESignatureNotValid("Подпись элемента \"SignedInfo\" не соответствует сертификату подписанта");
        }
        XmlNode objectValue = srcDoc.DocumentElement.SelectSingleNode("./Signature:Object", currentNSMgr);
        if (objectValue == null)
        {
          throw new Exception("В выходном документе отсутствует узел \"Object\"");
        }
        byte[] resultBytes = null;
        // Only the first element child of Object is returned; surrounding text or whitespace is
        // ignored, and with no element child the result is null.
        XmlElement nodeToVerify = objectValue.ChildNodes.Cast<XmlNode>().FirstOrDefault(item => item.NodeType == XmlNodeType.Element) as XmlElement;
        if (nodeToVerify != null)
        {
          resultBytes = XmlUtils.NodeToBinary(nodeToVerify);
        }

        return resultBytes;
      }
      catch (Exception ex)
      {
        throw new EDocumentBadFormed("Не удается загрузить проверяемый документ: " + ex.Message, ex);
      }
    }
  }
}
