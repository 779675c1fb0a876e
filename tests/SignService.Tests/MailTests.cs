/*
 * Integration tests for the mail path: a fixture runs the helper script once to start local SMTP,
 * IMAP and POP3 mailboxes for the whole class, and stops them afterwards. Each theory case mails
 * envelopes into an input mailbox and waits until they arrive. It then starts the service with a
 * mail option for that protocol and polls the mailboxes until the service has emptied the input
 * and put a signed copy in the output. Mailbox and WaitFor only read, never delete, so the service
 * alone changes the input mailbox.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;
using CommonsCrypto.Tests;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MimeKit;
using NLog.Targets;
using SignService.Model;
using Xunit;

namespace SignService.Tests;

/// <summary>Dovecot and Postfix on 127.0.0.1, started by tools/mailservers.sh for these tests</summary>
public sealed class MailServers : IDisposable
{
    private static void Script(string arguments)
    {
        // Climbs parent directories from the test binaries until one holds Security.slnx, so the
        // script is found wherever the tests are built.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Security.slnx"))) root = Path.GetDirectoryName(root)!;
        using var process = Process.Start("bash", $"{Path.Combine(root, "tools", "mailservers.sh")} {arguments}");
        process.WaitForExit();
        // A failed start or stop ends the fixture with an exception rather than letting tests run
        // against missing servers.
        if (process.ExitCode != 0) throw new InvalidOperationException($"mailservers.sh {arguments} failed");
    }

    /// <summary>
    /// These four names are the local parts of the inbox and outbox addresses the theory builds for
    /// IMAP and POP3.
    /// </summary>
    public MailServers() => Script("start imap imap-out pop3 pop3-out");

    public void Dispose() => Script("stop");
}

[Collection("service")]
public class MailTests : IClassFixture<MailServers>
{
    /// <summary>
    /// Delivers through the local SMTP port 10025 without TLS or login, with a one-line text body
    /// and the content attached as UTF-8 bytes under the given file name.
    /// </summary>
    private static void Send(string to, string subject, string fileName, string content)
    {
        var message = new MimeMessage { Subject = subject };
        message.From.Add(MailboxAddress.Parse("declarant@signservice.test"));
        message.To.Add(MailboxAddress.Parse(to));
        var body = new BodyBuilder { TextBody = "see attachment" };
        body.Attachments.Add(fileName, Encoding.UTF8.GetBytes(content));
        message.Body = body.ToMessageBody();
        using var smtp = new SmtpClient();
        smtp.Connect("127.0.0.1", 10025, false);
        smtp.Send(message);
        smtp.Disconnect(true);
    }

    /// <summary>The messages, read only when their count is the one awaited (the service may be deleting them)</summary>
    private static List<MimeMessage>? Mailbox(string user, Func<int, bool>? count = null)
    {
        using var imap = new ImapClient();
        imap.Connect("127.0.0.1", 10143, false);
        imap.Authenticate(user, "secret");
        imap.Inbox.Open(FolderAccess.ReadOnly);
        int n = imap.Inbox.Count;
        // A null predicate reads every message, and a rejected count gives null so WaitFor tries
        // again.
        var messages = count == null || count(n) ? Enumerable.Range(0, n).Select(i => imap.Inbox.GetMessage(i)).ToList() : null;
        imap.Disconnect(true);
        return messages;
    }

    private static async Task<List<MimeMessage>> WaitFor(string user, Func<int, bool> count)
    {
        // Polls every 250 ms for up to 20 seconds; the delay is the loop's step, so the first
        // check runs at once.
        for (var until = DateTime.Now.AddSeconds(20); DateTime.Now < until; await Task.Delay(250))
        {
            var messages = Mailbox(user, count);
            if (messages != null) return messages;
        }
        throw new TimeoutException($"mailbox {user}");
    }

    [Theory]
    [InlineData("IMAP", 10143)]
    [InlineData("POP3", 10110)]
    public async Task A_mailed_envelope_comes_back_signed_to_OutMailAdress_and_a_bad_one_is_logged(string protocol, int port)
    {
        string inbox = $"{protocol.ToLower()}@signservice.test", outbox = $"{protocol.ToLower()}-out@signservice.test";
        const string document = "<Document xmlns=\"urn:test:doc\"><Value>7</Value></Document>";
        Send(inbox, "good", "envelope.xml", $"<Envelope><Header><ParticipantID>D1</ParticipantID></Header><Body>{document}</Body></Envelope>");
        Send(inbox, "bad", "broken.xml", "<Envelope><Body>");
        // Both messages must be in the inbox before the service starts, so it finds the good and
        // the bad one together.
        await WaitFor(inbox, n => n == 2);
        var log = new MemoryTarget { Layout = "${message}" };
        _ = Program.Logger; // the service's NLog configuration (appsettings.json) is loaded first
        // The rule is added to the loaded configuration and pushed to existing loggers so service
        // log lines also reach the memory target.
        NLog.LogManager.Configuration!.AddRuleForAllLevels(log, "SignService.*");
        NLog.LogManager.ReconfigExistingLoggers();

        var common = TestCertificates.MakeGost("Mail common");
        var options = new ConfigOptions { AuthPassword = "secret", UseMail = true };
        // An empty IdDeclarant makes this certificate the common one; participant D1 is not
        // declared, so the good envelope must be signed by it.
        options.Declarants.Add(new Declarant { IdDeclarant = "", Certificates = common.Thumbprint });
        options.MailOptions.Add(new MailOption
        {
            NameMailOption = protocol, Protocol = protocol, AdressIn = "127.0.0.1", PortIn = port, AdressOut = "127.0.0.1", PortOut = 10025,
            User = inbox, Password = "secret", InMailAdress = inbox, OutMailAdress = outbox
        });
        await using (var service = await RunningService.Start(options))
        {
            // The inbox becomes empty once the service has taken both messages, good and bad.
            await WaitFor(inbox, n => n == 0);
            // Single fails if a second message ever comes through with the first, so the bad
            // attachment must not be forwarded.
            var signed = Assert.Single(await WaitFor(outbox, n => n > 0));
            Assert.Equal("good", signed.Subject);
            var attachment = (MimePart)Assert.Single(signed.Attachments);
            Assert.Equal("envelope.xml", attachment.FileName);
            using var content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            var verified = ServiceTests.VerifyBody(Encoding.UTF8.GetString(content.ToArray()));
            Assert.Equal(common.Thumbprint, verified.signer);
            Assert.True(XNode.DeepEquals(XElement.Parse(document), verified.document));
            // The bad message is only expected to show up in a log line that quotes its subject.
            Assert.Contains(log.Logs, line => line.Contains("\"bad\""));
        }
        NLog.LogManager.Configuration!.RemoveTarget(log.Name);
        // Checked after the service has stopped, so a late forward of the bad message would still
        // be caught.
        Assert.Single(Mailbox(outbox));
    }
}
