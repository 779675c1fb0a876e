/*
 * Tests the running service over HTTP. Options builds a configuration where each declarant maps a
 * participant ID to a certificate thumbprint, and an empty ID marks the common certificate.
 * Authorize fetches a bearer token and keeps it on the shared client. Later posts to
 * getSignedMessage carry it. Verify and VerifyBody check a returned XML signature and give back
 * its signer's thumbprint and the signed document; MailTests uses VerifyBody too. The class shares
 * the "service" collection with MailTests, so xUnit never runs them in parallel.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Commons.Crypto.CryptoProUtils.CryptoAPI;
using CommonsCrypto.Tests;
using SignService.Model;
using Xunit;

namespace SignService.Tests;

[Collection("service")]
public class ServiceTests
{
    private static ConfigOptions Options(params (string id, string thumbprint)[] declarants)
    {
        // Every test logs in with the password "secret".
        var options = new ConfigOptions { AuthPassword = "secret" };
        foreach (var (id, thumbprint) in declarants)
            options.Declarants.Add(new Declarant { IdDeclarant = id, Certificates = thumbprint });
        return options;
    }

    [Fact]
    public void The_single_certificate_chosen_in_a_new_configuration_becomes_the_common_one()
    {
        var options = new ConfigOptions { SingleDeclarant = "THUMBPRINT" };
        var common = Assert.Single(options.Declarants);
        // The common entry is shown as an empty participant ID holding the chosen thumbprint.
        Assert.Equal(("", "THUMBPRINT"), (common.IdDeclarant, common.Certificates));
    }

    [Fact]
    public async Task GetToken_gives_a_token_for_the_password_only()
    {
        await using var service = await RunningService.Start(Options());

        var token = await service.GetToken("secret");
        Assert.Equal(HttpStatusCode.OK, token.StatusCode);
        // Three dot-separated parts is the shape of a JWT: header, payload and signature.
        Assert.Equal(3, (await token.Content.ReadAsStringAsync()).Split('.').Length);
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.GetToken("wrong")).StatusCode);
        // An empty password gets 401 as well, so it is not treated as a missing setting.
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.GetToken("")).StatusCode);
    }

    [Fact]
    public async Task GetToken_answers_over_TLS_1_2_with_HTTPS()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day ago to a day ahead, so clock skew doesn't make the service or the
        // client reject it.
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Written before the service starts, so the file is already there when the service starts
        // with UseHTTPS on.
        File.WriteAllBytes("All_In.pfx", certificate.Export(X509ContentType.Pfx, "<pfx-password>"));
        var options = Options();
        options.UseHTTPS = true;
        var handler = new HttpClientHandler
        {
            SslProtocols = SslProtocols.Tls12,
            ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert!.Thumbprint == certificate.Thumbprint
        };
        await using var service = await RunningService.Start(options, handler);

        Assert.Equal(HttpStatusCode.OK, (await service.GetToken("secret")).StatusCode);
    }

    /// <summary>
    /// The document is placed inside Body as it is. MessageType Test.Message is the part of the
    /// archive file names that the signing test matches.
    /// </summary>
    private static StringContent Envelope(string participant, string document) => new(
        $"<Envelope xmlns=\"urn:test:envelope\"><Header><MessageType>Test.Message</MessageType><ParticipantID>{participant}</ParticipantID></Header>" +
        $"<Body>{document}</Body></Envelope>", Encoding.UTF8, "application/xml");

    /// <summary>
    /// The token text is set as the default Bearer header, so every later request on this client is
    /// authorized.
    /// </summary>
    private static async Task Authorize(RunningService service) =>
        service.Client.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", await (await service.GetToken("secret")).Content.ReadAsStringAsync());

    /// <summary>A Signature checked: its signer's thumbprint and the document it gives back</summary>
    private static (string signer, XElement document) Verify(XElement signature)
    {
        // Serialized without indentation so no extra whitespace is put into the signed content
        // before it is checked.
        string signatureXml = signature.ToString(SaveOptions.DisableFormatting);
        var document = XElement.Parse(SignatureUtils.VerifyXMLSignature(signatureXml));
        // The signer comes from the certificate embedded in KeyInfo; Single fails if there is not
        // exactly one KeyInfo and one X509Certificate in it.
        var certificate = signature.Elements().Single(e => e.Name.LocalName == "KeyInfo").Descendants().Single(e => e.Name.LocalName == "X509Certificate").Value;
        return (new X509Certificate2(Convert.FromBase64String(certificate)).Thumbprint, document);
    }

    /// <summary>The Signature a signed envelope's Body holds, checked as Verify does</summary>
    internal static (string signer, XElement document) VerifyBody(string envelope) =>
        Verify(XElement.Parse(envelope).Elements().Single(e => e.Name.LocalName == "Body").Elements().Single());

    [Fact]
    public async Task GetSignedMessage_signs_the_Body_by_the_declarants_certificate_or_the_common_one()
    {
        var declarant = TestCertificates.MakeGost("Declarant D1");
        var common = TestCertificates.MakeGost("Common");
        var options = Options(("D1", declarant.Thumbprint), ("", common.Thumbprint));
        // Archiving is turned on so the in and out copies can be checked below.
        options.SaveMassage = true;
        await using var service = await RunningService.Start(options);
        const string document = "<Document xmlns=\"urn:test:doc\"><Value>42</Value></Document>";
        // Posting before Authorize shows that the endpoint needs the token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.Client.PostAsync("Request/getSignedMessage", Envelope("D1", document))).StatusCode);
        await Authorize(service);
        // Archive files sit in the base directory, and their names start with the folder name and
        // a backslash and end with the message type.
        string[] Archive(string folder) => Directory.GetFiles(AppContext.BaseDirectory, "*Test_Message.xml").Where(f => Path.GetFileName(f).StartsWith(folder + "\\")).ToArray();
        // Older archive files are removed so the checks below only see this run's files.
        foreach (var file in Archive("in").Concat(Archive("out"))) File.Delete(file);

        // D1 has its own certificate; D2 is not declared, so it must fall back to the common
        // certificate.
        foreach (var (participant, signer) in new[] { ("D1", declarant.Thumbprint), ("D2", common.Thumbprint) })
        {
            var answer = await service.Client.PostAsync("Request/getSignedMessage", Envelope(participant, document));
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            var signed = VerifyBody(await answer.Content.ReadAsStringAsync());
            Assert.Equal(signer, signed.signer);
            Assert.True(XNode.DeepEquals(XElement.Parse(document), signed.document));
        }
        // the archive holds what came in and what went out (one file a second and message type)
        Assert.All(Archive("in"), file => Assert.DoesNotContain("Signature", File.ReadAllText(file)));
        Assert.All(Archive("out"), file => Assert.Contains("Signature", File.ReadAllText(file)));
        // These NotEmpty checks keep the Assert.All checks above from passing on an empty archive.
        Assert.NotEmpty(Archive("in"));
        Assert.NotEmpty(Archive("out"));

        // an inner signed part is taken out of its Signature and signed again before the whole document
        const string inner = "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><Object Id=\"Object\"><Inner xmlns=\"urn:test:doc\">1</Inner></Object></Signature>";
        var nested = await service.Client.PostAsync("Request/getSignedMessage", Envelope("D1", $"<Document xmlns=\"urn:test:doc\"><Part>{inner}</Part></Document>"));
        var outer = VerifyBody(await nested.Content.ReadAsStringAsync());
        // The outer document is Document, its single child is Part, and Part's single child must
        // now be a fresh Signature over Inner, made with D1's certificate.
        var innerSigned = Verify(outer.document.Elements().Single().Elements().Single());
        Assert.Equal(declarant.Thumbprint, innerSigned.signer);
        Assert.Equal("Inner", innerSigned.document.Name.LocalName);
    }

    [Fact]
    public async Task GetSignedMessage_answers_418_when_the_envelope_cant_be_signed()
    {
        var declarant = TestCertificates.MakeGost("Declarant only");
        await using var service = await RunningService.Start(Options(("D1", declarant.Thumbprint)));
        await Authorize(service);

        // With no common certificate, an undeclared participant cannot be signed and gets 418.
        Assert.Equal((HttpStatusCode)418, (await service.Client.PostAsync("Request/getSignedMessage", Envelope("D2", "<Document/>"))).StatusCode);
        // A body that is not XML also gets 418 rather than a 400-range parse error.
        Assert.Equal((HttpStatusCode)418, (await service.Client.PostAsync("Request/getSignedMessage", new StringContent("not xml"))).StatusCode);
    }
}
