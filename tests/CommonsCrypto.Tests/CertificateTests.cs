/*
 * Checks the certificate helpers of CryptoProUtils: validity and trust at a chosen date, the hash
 * algorithm OID for each GOST key type, and store lookup by thumbprint. It also checks the message
 * of a Verba error code that has no enum name. Each test makes its own certificates with
 * TestCertificates.
 */
using System.Security.Cryptography.X509Certificates;
using Commons.Crypto.CryptoProUtils;
using Commons.Crypto.Verba;
using Xunit;

namespace CommonsCrypto.Tests;

public class CertificateTests
{
    [Fact]
    public void CheckCertificateValidity_refuses_an_expired_or_untrusted_certificate_and_passes_a_current_trusted_one()
    {
        var expired = TestCertificates.MakeRsa(DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now.AddDays(-1));
        var current = TestCertificates.MakeRsa(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        var untrusted = TestCertificates.MakeRsa(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        // Only current is added to the store, so untrusted has the same validity window but fails
        // the chain check.
        TestCertificates.AddToStore(current);

        var error = Assert.Throws<ENoCertificateFound>(() => CryptoProUtils.CheckCertificateValidity(expired, DateTime.Today));
        Assert.Contains("устарел", error.Message);
        CryptoProUtils.CheckCertificateValidity(current, DateTime.Today);
        // Ten days back lies before current's start one day ago, so the same certificate is
        // refused at that date.
        Assert.Throws<ENoCertificateFound>(() => CryptoProUtils.CheckCertificateValidity(current, DateTime.Today.AddDays(-10)));
        Assert.Throws<ENoCertificateFound>(() => CryptoProUtils.CheckCertificateValidity(untrusted, DateTime.Today));
        // With CheckTrustedChain off, only the dates are checked, and the untrusted certificate
        // passes.
        CryptoProUtils.CheckCertificateValidity(untrusted, DateTime.Today, CheckTrustedChain: false);
    }

    [Fact]
    public void Hash_algorithm_follows_the_GOST_algorithm_and_an_unknown_one_is_refused()
    {
        var gost2001 = TestCertificates.MakeGost("oid 2001", "gost2001", install: false);
        var gost256 = TestCertificates.MakeGost("oid 256", "gost2012_256", install: false);
        var gost512 = TestCertificates.MakeGost("oid 512", "gost2012_512", install: false);
        var rsa = TestCertificates.MakeRsa(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));

        // Each GOST key type maps to its own hash OID, and the two methods must agree for the same
        // certificate.
        Assert.Equal("1.2.643.2.2.9", CryptoProUtils.GetHashAlgorithmOID(gost2001));
        Assert.Equal("1.2.643.7.1.1.2.2", CryptoProUtils.GetHashAlgorithmOID(gost256));
        Assert.Equal("1.2.643.7.1.1.2.3", CryptoProUtils.GetHashAlgorithmOID(gost512));
        Assert.Equal("1.2.643.2.2.9", CryptoProUtils.GetPublicKeyHashAlgorithm(gost2001));
        Assert.Equal("1.2.643.7.1.1.2.2", CryptoProUtils.GetPublicKeyHashAlgorithm(gost256));
        Assert.Equal("1.2.643.7.1.1.2.3", CryptoProUtils.GetPublicKeyHashAlgorithm(gost512));
        // An RSA certificate has no GOST hash, so both methods throw ECryptoException instead of
        // returning a default.
        Assert.Throws<ECryptoException>(() => CryptoProUtils.GetHashAlgorithmOID(rsa));
        Assert.Throws<ECryptoException>(() => CryptoProUtils.GetPublicKeyHashAlgorithm(rsa));
    }

    [Fact]
    public void GetCertificateFromStorage_finds_a_stored_certificate_and_refuses_an_unknown_thumbprint()
    {
        var certificate = TestCertificates.MakeRsa(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        TestCertificates.AddToStore(certificate);

        var found = CryptoProUtils.GetCertificateFromStorage(false, X509FindType.FindByThumbprint, certificate.Thumbprint);
        Assert.Equal(certificate.Thumbprint, found.Thumbprint);
        // A 40-character thumbprint that the test never stored is refused with ENoCertificateFound
        // rather than giving a null result.
        Assert.Throws<ENoCertificateFound>(() => CryptoProUtils.GetCertificateFromStorage(false, X509FindType.FindByThumbprint, new string('0', 40)));
    }

    [Fact]
    public void A_Verba_code_without_a_name_still_gets_a_message()
    {
        // 200 has no VerbaErrorCode member, yet CheckLastError still throws, keeps the raw code
        // and puts the number in the message.
        var unnamed = Assert.Throws<VerbaException>(() => VerbaCrypto.CheckLastError(200));
        Assert.Equal((VerbaErrorCode)200, unnamed.ErrorCode);
        Assert.Contains("200", unnamed.Message);
    }
}
