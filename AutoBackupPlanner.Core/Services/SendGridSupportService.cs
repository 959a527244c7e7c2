/*
 * Emails the developer's support address through the SendGrid API: a support ticket with its
 * contact data, report and attachment, or the recorded system errors with a JSON copy attached.
 * The API key and the sender come from the settings, protected for the current user, and are read
 * before anything is sent. A reply other than 2xx becomes an HttpRequestException.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using AutoBackupPlanner.Core.Models;
using SendGrid;
using SendGrid.Helpers.Mail;

namespace AutoBackupPlanner.Core.Services;

/// <summary>
/// Each public send first calls CreateClient, so missing or unreadable credentials throw before any
/// attachment is read or any request is made.
/// </summary>
public sealed class SendGridSupportService
{
    public const string SupportAddress = "suporte@desenvolvedor.example";
    /// <summary>
    /// Host given to every SendGridClient this instance creates; the default is the public SendGrid
    /// API host.
    /// </summary>
    private readonly string _apiHost;

    public SendGridSupportService(string apiHost = "https://api.sendgrid.com")
    {
        _apiHost = apiHost;
    }

    public async Task SendAsync(BackupSettings settings, SupportTicket ticket, string? attachmentFullPath,
        CancellationToken cancellationToken = default)
    {
        var (client, sender) = CreateClient(settings);
        // D5 pads the id to at least five digits. For example, Id 42 gives "#00042", and a
        // six-digit id keeps all its digits.
        var number = $"#{ticket.Id:D5}";
        var whatsApp = ticket.PrefersWhatsApp ? "Sim" : "Não";
        // The plain-text body carries the raw values, while the HTML body passes each user value
        // through Html. When RelatoHtml is non-null it is used instead of the encoded TextoRelato
        // and is inserted unchanged.
        var message = CreateMessage(sender, $"Ticket de suporte {number} - {ticket.Name}",
            $"Ticket: {number}\nNome: {ticket.Name}\nEmail: {ticket.Email}\nCelular: {ticket.Celular}\n"
            + $"Prefere WhatsApp: {whatsApp}\n\nRelato:\n{ticket.TextoRelato}",
            $"<p><b>Ticket:</b> {number}<br><b>Nome:</b> {Html(ticket.Name)}<br><b>Email:</b> {Html(ticket.Email)}<br>"
            + $"<b>Celular:</b> {Html(ticket.Celular)}<br><b>Prefere WhatsApp:</b> {whatsApp}</p>"
            + (ticket.RelatoHtml ?? $"<p>{Html(ticket.TextoRelato)}</p>"));
        // Replies go to the ticket's email and name, not to the configured sender.
        message.SetReplyTo(new EmailAddress(ticket.Email, ticket.Name));
        // A null path sends the ticket without an attachment. A path that cannot be read throws
        // here, after the credentials were checked but before anything is sent.
        if (attachmentFullPath is not null)
        {
            // The whole file is read into memory and attached under its file name only,
            // Base64-encoded.
            var content = await File.ReadAllBytesAsync(attachmentFullPath, cancellationToken);
            message.AddAttachment(Path.GetFileName(attachmentFullPath), Convert.ToBase64String(content));
        }
        await SendAsync(client, message, cancellationToken);
    }

    public async Task SendErrorLogsAsync(BackupSettings settings, IReadOnlyList<SystemErrorRecord> errors, string appVersion,
        CancellationToken cancellationToken = default)
    {
        var (client, sender) = CreateClient(settings);
        // One line per record, built once and reused for the text body and for each HTML list
        // item.
        var lines = errors.Select(error => $"{error.TimestampLocalText} [{error.Status}] {error.Event}: {error.Message}").ToArray();
        // The count goes in the subject. An empty list still sends a message, with zero records
        // and an empty list.
        var message = CreateMessage(sender, $"Logs de erro do AutoBackup Planner {appVersion} ({errors.Count})",
            $"Versão: {appVersion}\n{errors.Count} registro(s) de erro:\n\n" + string.Join("\n", lines),
            $"<p><b>Versão:</b> {Html(appVersion)}<br>{errors.Count} registro(s) de erro:</p><ul>"
            + string.Concat(lines.Select(line => $"<li>{Html(line)}</li>")) + "</ul>");
        // The JSON copy uses the same serializer options as BackupPathLayout, with an explicit
        // content type.
        message.AddAttachment("system-errors.json",
            Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(errors, BackupPathLayout.JsonOptions)), "application/json");
        await SendAsync(client, message, cancellationToken);
    }

    /// <summary>
    /// Both credentials must be stored; they are unprotected before any request is made.
    /// </summary>
    private (SendGridClient Client, string Sender) CreateClient(BackupSettings settings)
    {
        // The API key is checked before the sender, so when both are missing only the key message
        // is shown.
        if (string.IsNullOrWhiteSpace(settings.SendGridApiKeyProtected))
            throw new InvalidOperationException("Configure a chave de API do SendGrid nas configurações antes de enviar.");
        if (string.IsNullOrWhiteSpace(settings.SendGridSenderProtected))
            throw new InvalidOperationException("Configure o sender autorizado do SendGrid nas configurações antes de enviar.");
        // Unprotect throws FormatException or CryptographicException when a stored value cannot be
        // read for this user.
        var apiKey = CredentialProtection.Unprotect(settings.SendGridApiKeyProtected);
        var sender = CredentialProtection.Unprotect(settings.SendGridSenderProtected);
        return (new SendGridClient(apiKey, _apiHost), sender);
    }

    /// <summary>
    /// The display name of the sender is fixed, and the only recipient is SupportAddress.
    /// </summary>
    private static SendGridMessage CreateMessage(string sender, string subject, string text, string html) =>
        MailHelper.CreateSingleEmail(new EmailAddress(sender, "AutoBackup Planner"), new EmailAddress(SupportAddress), subject, text, html);

    private static async Task SendAsync(SendGridClient client, SendGridMessage message, CancellationToken cancellationToken)
    {
        var response = await client.SendEmailAsync(message, cancellationToken);
        // IsSuccessStatusCode covers the 2xx range. Any other reply reads the body so SendGrid's
        // explanation reaches the message.
        if (response.IsSuccessStatusCode) return;
        var body = await response.Body.ReadAsStringAsync(cancellationToken);
        // The status code is also set on the exception, so callers can tell cases such as 401
        // apart without parsing the text.
        throw new HttpRequestException($"O SendGrid recusou o envio ({(int)response.StatusCode}): {body}", null, response.StatusCode);
    }

    /// <summary>
    /// Encodes characters such as &lt;, &gt; and &amp; so user text cannot change the markup.
    /// </summary>
    private static string Html(string value) => WebUtility.HtmlEncode(value);
}
