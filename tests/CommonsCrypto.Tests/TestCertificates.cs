using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CommonsCrypto.Tests;

/// <summary>
/// Certificates for the tests: GOST ones made by openssl with the gost engine (OPENSSL_CONF),
/// added to the CurrentUser My and Root stores (self-signed, each is its own trusted root, so each gets a
/// name of its own: a chain finds its root by name), their keys put into the stand-in's key folder (CRYPTOAPI_KEYS).
/// </summary>
public static class TestCertificates
{
    public static string Openssl(string arguments, string workDir)
    {
        var start = new ProcessStartInfo("openssl", arguments) { WorkingDirectory = workDir, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"openssl {arguments}: {error}");
        return output;
    }

    /// <summary>algorithm: gost2001, gost2012_256 or gost2012_512</summary>
    public static X509Certificate2 MakeGost(string subject, string algorithm = "gost2012_256", bool install = true)
    {
        string dir = Directory.CreateTempSubdirectory("gost").FullName;
        Openssl($"req -x509 -newkey {algorithm} -pkeyopt paramset:A -nodes -keyout key.pem -out cert.pem -subj \"/CN={subject} {Guid.NewGuid():N}\" -days 30", dir);
        var certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(dir, "cert.pem")));
        if (install)
        {
            string keys = Environment.GetEnvironmentVariable("CRYPTOAPI_KEYS") ?? throw new InvalidOperationException("CRYPTOAPI_KEYS is not set");
            Directory.CreateDirectory(keys);
            File.Copy(Path.Combine(dir, "key.pem"), Path.Combine(keys, certificate.Thumbprint + ".pem"), true);
            AddToStore(certificate);
        }
        Directory.Delete(dir, true);
        return certificate;
    }

    private static readonly List<X509Certificate2> added = [];

    private static readonly StoreName[] stores = [StoreName.My, StoreName.Root];

    /// <summary>Adds to CurrentUser My and Root; the test run takes its certificates out again when it ends</summary>
    public static void AddToStore(X509Certificate2 certificate)
    {
        foreach (var name in stores)
        {
            using var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificate);
        }
        lock (added)
        {
            if (added.Count == 0) AppDomain.CurrentDomain.ProcessExit += (_, _) => RemoveAdded();
            added.Add(certificate);
        }
    }

    private static void RemoveAdded()
    {
        foreach (var name in stores)
        {
            using var store = new X509Store(name, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            lock (added) store.RemoveRange(new X509Certificate2Collection(added.ToArray()));
        }
    }

    public static X509Certificate2 MakeRsa(DateTimeOffset notBefore, DateTimeOffset notAfter)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN=RSA test {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(notBefore, notAfter);
    }
}
