/*
 * Exercises the CryptoPro side of Commons.Crypto end to end on GOST certificates from
 * TestCertificates. It covers XML signing and verification, detached signatures, the signing-time
 * attribute, encryption for one recipient, hashing checked against openssl and provider
 * recognition. Verification failures from SignatureUtils come as EDocumentBadFormed whose
 * InnerException names the actual cause, so each negative case checks both.
 */
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Commons.Crypto.CryptoProUtils;
using Commons.Crypto.CryptoProUtils.CryptoAPI;
using Commons.Crypto.MSCryptoAPI;
using Xunit;

namespace CommonsCrypto.Tests;

/// <summary>
/// The CryptoPro part of Commons.Crypto through the CryptoAPI stand-in (stubs/cryptoapi), on GOST certificates made by openssl.
/// </summary>
public class CryptoProTests
{
    /// <summary>
    /// The escaped entities in the attribute check that verification hands back the exact original
    /// text, escapes included.
    /// </summary>
    private const string Document = "<Doc xmlns=\"urn:test\"><Item Id=\"1\" Note=\"a &amp; b &lt; c\">Text 42</Item></Doc>";

    [Fact]
    public void A_signed_XML_document_verifies_and_a_changed_forged_expired_or_unsigned_one_is_refused()
    {
        var certificate = TestCertificates.MakeGost("XML signer");

        string signed = SignatureUtils.SignXMLDocument(Document, certificate.RawData);
        // The bytes VerifyXMLSignature returns must equal the unsigned input exactly.
        Assert.Equal(Document, Encoding.UTF8.GetString(SignatureUtils.VerifyXMLSignature(Encoding.UTF8.GetBytes(signed))));

        var changed = Assert.Throws<EDocumentBadFormed>(() => SignatureUtils.VerifyXMLSignature(signed.Replace("Text 42", "Text 43")));
        Assert.IsType<ESignatureNotValid>(changed.InnerException);
        // text changed and its digest recomputed (by signing it), the old SignatureValue kept
        string forged = Regex.Replace(SignatureUtils.SignXMLDocument(Document.Replace("Text 42", "Text 43"), certificate.RawData),
            "<SignatureValue>[^<]*</SignatureValue>", Regex.Match(signed, "<SignatureValue>[^<]*</SignatureValue>").Value);
        // The digest matches the changed text, so only the check of SignatureValue can catch this
        // forgery.
        var forgedError = Assert.Throws<EDocumentBadFormed>(() => SignatureUtils.VerifyXMLSignature(forged));
        Assert.IsType<ESignatureNotValid>(forgedError.InnerException);
        // A date 31 days ahead is expected to fall outside the certificate's validity, which is
        // reported as ENoCertificateFound.
        var expired = Assert.Throws<EDocumentBadFormed>(() => SignatureUtils.VerifyXMLSignature(signed, DateTime.Today.AddDays(31)));
        Assert.IsType<ENoCertificateFound>(expired.InnerException);
        var unsigned = Assert.Throws<EDocumentBadFormed>(() => SignatureUtils.VerifyXMLSignature(Document));
        Assert.IsType<EDocumentNotSigned>(unsigned.InnerException);

        var keyless = TestCertificates.MakeGost("XML signer without key", install: false);
        TestCertificates.AddToStore(keyless);
        // Signing with a stored certificate made with install: false must fail with
        // Win32Exception.
        Assert.Throws<Win32Exception>(() => SignatureUtils.SignXMLDocument(Document, keyless.RawData));
    }

    [Fact]
    public void A_detached_signature_checks_against_its_content_only()
    {
        var certificate = TestCertificates.MakeGost("Detached signer");

        byte[] signature = SignatureUtils.GetSignXMLDocument(Document, certificate.RawData);
        // VerifyFileParts returns false on a content mismatch instead of throwing; changing 42 to
        // 43 is enough to cause one.
        Assert.True(CryptoProUtils.VerifyFileParts(signature, Document, ref certificate));
        Assert.False(CryptoProUtils.VerifyFileParts(signature, Document.Replace("42", "43"), ref certificate));
    }

    [Fact]
    public void The_signing_time_of_a_signature_reads_back_and_is_absent_without_one()
    {
        var certificate = TestCertificates.MakeGost("Signing time signer");
        var time = new DateTime(2025, 3, 14, 15, 9, 26, DateTimeKind.Local);
        byte[] content = Encoding.UTF8.GetBytes(Document);
        IntPtr context = IntPtr.Zero;
        // release tells whether this call opened the context and so must end it, which the finally
        // block honours.
        CryptoProUtils.BeginCryptSession(certificate, ref context, out bool release);
        try
        {
            Assert.True(CryptoProUtils.GetSignatureDateTime(CryptoProUtils.MakeSignature(content, certificate, time, true, ref context), out DateTime read));
            // The time read back must equal the local time that was signed.
            Assert.Equal(time, read);
            // With the signing-time flag false, GetSignatureDateTime reports false instead of a
            // default time.
            Assert.False(CryptoProUtils.GetSignatureDateTime(CryptoProUtils.MakeSignature(content, certificate, time, false, ref context), out _));
        }
        finally
        {
            if (release) CryptoProUtils.EndCryptSession(ref context);
        }
    }

    [Fact]
    public void A_document_encoded_for_a_holder_decodes_with_that_holders_key_only()
    {
        var sender = TestCertificates.MakeGost("Encryption sender");
        var recipient = TestCertificates.MakeGost("Encryption recipient");
        var stranger = TestCertificates.MakeGost("Encryption stranger");
        byte[] source = Encoding.UTF8.GetBytes(Document);

        // The session key comes out separately and must be passed to DecodeDocument together with
        // the recipient's certificate and the sender's.
        CryptoProUtils.EncodeDocument(source, sender, recipient, out byte[] encoded, out byte[] sessionKey);
        Assert.NotEqual(source, encoded);
        CryptoProUtils.DecodeDocument(encoded, recipient, sender, sessionKey, out byte[] decoded);
        Assert.Equal(source, decoded);
        // Holding the encoded data and the session key is not enough: a certificate other than the
        // recipient's is refused with Win32Exception.
        Assert.Throws<Win32Exception>(() => CryptoProUtils.DecodeDocument(encoded, stranger, sender, sessionKey, out _));
    }

    [Theory]
    [InlineData("md_gost94", "Crypto-Pro GOST R 34.10-2001 Cryptographic Service Provider", CryptoProAPI.PROV_GOST_2001_DH, CryptoProAPI.CALG_GR3411)]
    [InlineData("md_gost12_256", "Crypto-Pro GOST R 34.10-2012 Cryptographic Service Provider", CryptoProAPI.PROV_GOST_2012_256, CryptoProAPI.CALG_GR3411_2012_256)]
    [InlineData("md_gost12_512", "Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider", CryptoProAPI.PROV_GOST_2012_512, CryptoProAPI.CALG_GR3411_2012_512)]
    public void GetHashValue_equals_openssl_dgst(string digest, string provider, int type, int algorithm)
    {
        string dir = Directory.CreateTempSubdirectory("hash").FullName;
        File.WriteAllText(Path.Combine(dir, "text"), Document);
        // openssl dgst -r prints the hex digest, a space and the file name, so the first token is
        // the digest in lowercase hex.
        string expected = TestCertificates.Openssl($"dgst -{digest} -r text", dir).Split(' ')[0];
        Directory.Delete(dir, true);

        Assert.Equal(expected, Convert.ToHexString(CryptoProUtils.GetHashValue(Document, provider, type, algorithm)).ToLowerInvariant());
        // The same provider name with type 1 is refused with Win32Exception.
        Assert.Throws<Win32Exception>(() => CryptoProUtils.GetHashValue(Document, provider, 1, algorithm));
    }

    [Fact]
    public void CheckCryptoProProvider_knows_the_CryptoPro_providers_only()
    {
        Assert.True(CryptoProUtils.CheckCryptoProProvider("Crypto-Pro GOST R 34.10-2012 Strong Cryptographic Service Provider"));
        Assert.False(CryptoProUtils.CheckCryptoProProvider("Microsoft Enhanced Cryptographic Provider v1.0"));
    }
}
