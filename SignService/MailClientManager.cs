/*
 * Polls a mailbox over IMAP or POP3, signs the XML that each message carries and mails the signed
 * XML on through SMTP. MailClientManager picks the worker from MailOption.Protocol. The worker's
 * Process connects, walks every message and hands Take a fetch action and a delete action; Take
 * runs Handle and deletes the message only when Handle returns. config must be assigned before
 * Process runs, since Handle passes it to the signing code.
 */
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MimeKit;
using SignService.Model;

namespace SignService;

/// <summary>
/// Выбирает обработчик почтового ящика по протоколу входящей почты
/// </summary>
public class MailClientManager
{
    public ImailWorker worker;

    public MailClientManager(MailOption option)
    {
        // Protocol is matched exactly and case-sensitively, so a value such as "imap" throws
        // ArgumentException here, when the manager is built.
        worker = option.Protocol switch
        {
            "IMAP" => new ImapWorker(option),
            "POP3" => new Pop3Worker(option),
            _ => throw new ArgumentException($"Неизвестный протокол входящей почты {option.Protocol} ({option.NameMailOption})")
        };
    }
}

/// <summary>
/// Подписывает XML каждого письма ящика и отправляет результат на OutMailAdress
/// </summary>
public abstract class MailWorker : ImailWorker
{
    protected readonly MailOption option;

    public ConfigOptions config { get; set; } = null!;

    protected MailWorker(MailOption option)
    {
        this.option = option;
    }

    public abstract void Process();

    /// <summary>
    /// Берет письмо из ящика и обрабатывает; обработанное удаляет, при ошибке пишет в журнал и оставляет
    /// </summary>
    protected void Take(Func<MimeMessage> fetch, Action delete)
    {
        try
        {
            // fetch runs inside the try too, so a message that fails to download is logged and
            // left in place, just like one that fails to sign or send.
            Handle(fetch());
            delete();
        }
        catch (Exception ex)
        {
            Program.Logger.Error(ex, $"{option.NameMailOption}: ошибка обработки письма");
        }
    }

    /// <summary>
    /// Обрабатывает письмо; после возврата его можно удалять. Ошибка отправки выбрасывается, письмо остается в ящике
    /// </summary>
    private void Handle(MimeMessage message)
    {
        // Only the first MIME part among the attachments is used. Without one, the text body is
        // taken, and a message with neither gives the signer an empty string.
        var attachment = message.Attachments.OfType<MimePart>().FirstOrDefault();
        string xml = message.TextBody ?? string.Empty;
        if (attachment is not null)
        {
            using var content = new MemoryStream();
            attachment.Content.DecodeTo(content);
            // The decoded attachment is read as UTF-8 whatever charset it declares.
            xml = Encoding.UTF8.GetString(content.ToArray());
        }

        string signedMessage = ProcessMessageUtils.GetSignedMessage(xml, config);
        if (string.IsNullOrEmpty(signedMessage))
        {
            Program.Logger.Error($"{option.NameMailOption}: письмо \"{message.Subject}\" от {message.From} не подписано");
            // Returning normally here means Take still deletes the message; only an exception
            // keeps it in the mailbox.
            return;
        }

        var answer = new MimeMessage();
        answer.From.Add(MailboxAddress.Parse(option.InMailAdress));
        answer.To.Add(MailboxAddress.Parse(option.OutMailAdress));
        answer.Subject = message.Subject;
        var body = new BodyBuilder();
        // The reply keeps the attachment's file name, or uses message.xml when the XML came from
        // the body.
        body.Attachments.Add(attachment?.FileName ?? "message.xml", Encoding.UTF8.GetBytes(signedMessage), new ContentType("text", "xml"));
        answer.Body = body.ToMessageBody();

        // A fresh SMTP connection is opened for each message; a failing Connect, Authenticate or
        // Send throws to Take, so the message stays.
        using var smtp = new SmtpClient();
        smtp.Connect(option.AdressOut, option.PortOut, option.UseSSLOut);
        if (option.AuntificateSMTP)
        {
            smtp.Authenticate(option.User, option.Password);
        }
        smtp.Send(answer);
        smtp.Disconnect(true);
        Program.Logger.Info($"{option.NameMailOption}: подписанное письмо \"{message.Subject}\" отправлено на {option.OutMailAdress}");
    }
}

public class ImapWorker : MailWorker
{
    public ImapWorker(MailOption option) : base(option) { }

    public override void Process()
    {
        using var client = new ImapClient();
        client.Connect(option.AdressIn, option.PortIn, option.UseSSLIn);
        client.Authenticate(option.User, option.Password);
        client.Inbox.Open(FolderAccess.ReadWrite);
        foreach (var uid in client.Inbox.Search(SearchQuery.All))
        {
            // Messages are only flagged Deleted here and disappear at the Expunge after the loop,
            // so a message whose Take failed carries no flag and survives.
            Take(() => client.Inbox.GetMessage(uid), () => client.Inbox.AddFlags(uid, MessageFlags.Deleted, true));
        }
        client.Inbox.Expunge();
        client.Disconnect(true);
    }
}

public class Pop3Worker : MailWorker
{
    public Pop3Worker(MailOption option) : base(option) { }

    public override void Process()
    {
        using var client = new Pop3Client();
        client.Connect(option.AdressIn, option.PortIn, option.UseSSLIn);
        client.Authenticate(option.User, option.Password);
        for (int i = 0; i < client.Count; i++)
        {
            // index copies i for the two lambdas, which run inside Take during this same
            // iteration.
            int index = i;
            // DeleteMessage only marks the message; the POP3 server removes marked messages when
            // Disconnect(true) ends the session with QUIT.
            Take(() => client.GetMessage(index), () => client.DeleteMessage(index));
        }
        client.Disconnect(true);
    }
}
