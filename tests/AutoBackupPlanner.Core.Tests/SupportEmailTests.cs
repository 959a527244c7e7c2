/*
 * Support email through SendGridSupportService against the SendGrid stand-in in stubs/, and the
 * protection of stored credentials (CredentialProtection).
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using AutoBackupPlanner.Core.Models;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.Core.Tests;

public sealed class SendGridStandInFixture : LocalServer
{
    public SendGridStandInFixture()
        : base(Path.Combine(RepositoryRoot(), "stubs", "sendgrid_standin.py"), "--port", "{port}", "--outbox", "{folder}")
    {
    }

    public string Host => $"http://127.0.0.1:{Port}";

    /// <summary>
    /// Takes the one message that arrived since the last call.
    /// </summary>
    public JsonNode TakeMessage()
    {
        var file = Assert.Single(Directory.GetFiles(Folder));
        var message = JsonNode.Parse(File.ReadAllText(file))!;
        File.Delete(file);
        return message;
    }
}

public sealed class SupportEmailTests(SendGridStandInFixture standIn) : IClassFixture<SendGridStandInFixture>
{
    private static readonly BackupSettings Settings = new()
    {
        SendGridApiKeyProtected = CredentialProtection.Protect("SG.chave-de-teste"),
        SendGridSenderProtected = CredentialProtection.Protect("planner@empresa.example")
    };

    [Fact]
    public async Task A_ticket_reaches_support_with_its_number_contacts_report_and_attachment()
    {
        using var temp = new TempDirectory();
        var attachment = temp.WriteFile("print.png", "imagem");
        var ticket = new SupportTicket
        {
            Id = 42, Name = "Ana Souza", Email = "ana@cliente.example", Celular = "11987654321", PrefersWhatsApp = true,
            TextoRelato = "O backup não iniciou.", RelatoHtml = "<p><b>O backup</b> não iniciou.</p>"
        };

        await new SendGridSupportService(standIn.Host).SendAsync(Settings, ticket, attachment);
        var message = standIn.TakeMessage();

        var personalization = message["personalizations"]![0]!;
        Assert.Equal(SendGridSupportService.SupportAddress, (string?)personalization["to"]![0]!["email"]);
        Assert.Contains("#00042", (string?)personalization["subject"]);
        Assert.Equal("planner@empresa.example", (string?)message["from"]!["email"]);
        Assert.Equal("ana@cliente.example", (string?)message["reply_to"]!["email"]);
        var text = (string)message["content"]![0]!["value"]!;
        var html = (string)message["content"]![1]!["value"]!;
        Assert.Contains("11987654321", text);
        Assert.Contains("Prefere WhatsApp: Sim", text);
        Assert.Contains("O backup não iniciou.", text);
        Assert.Contains("<p><b>O backup</b> não iniciou.</p>", html);
        var file = message["attachments"]![0]!;
        Assert.Equal("print.png", (string?)file["filename"]);
        Assert.Equal("imagem", Encoding.UTF8.GetString(Convert.FromBase64String((string)file["content"]!)));
    }

    [Fact]
    public async Task Error_logs_arrive_listed_and_attached_as_json()
    {
        SystemErrorRecord[] errors = [new() { Event = "backup.size-error", Message = "Disco <indisponível>" }, new() { Event = "b", Message = "outro" }];

        await new SendGridSupportService(standIn.Host).SendErrorLogsAsync(Settings, errors, "1.2.3");
        var message = standIn.TakeMessage();

        Assert.Contains("1.2.3", (string?)message["personalizations"]![0]!["subject"]);
        Assert.Contains("Disco &lt;indispon", (string)message["content"]![1]!["value"]!);
        var file = message["attachments"]![0]!;
        Assert.Equal(("system-errors.json", "application/json"), ((string?)file["filename"], (string?)file["type"]));
        var records = JsonNode.Parse(Convert.FromBase64String((string)file["content"]!))!.AsArray();
        Assert.Equal([errors[0].Id.ToString(), errors[1].Id.ToString()], records.Select(record => (string)record!["id"]!).ToArray());
    }

    [Fact]
    public async Task Missing_credentials_stop_before_any_request_and_a_refusal_becomes_an_http_error()
    {
        var service = new SendGridSupportService(standIn.Host);
        var withoutKey = Settings.Clone();
        withoutKey.SendGridApiKeyProtected = null;
        var withoutSender = Settings.Clone();
        withoutSender.SendGridSenderProtected = " ";
        var blankSender = Settings.Clone();
        blankSender.SendGridSenderProtected = CredentialProtection.Protect(string.Empty);

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendAsync(withoutKey, new SupportTicket(), null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SendErrorLogsAsync(withoutSender, [], "1"));
        Assert.Empty(Directory.GetFiles(standIn.Folder));
        var refusal = await Assert.ThrowsAsync<HttpRequestException>(() => service.SendErrorLogsAsync(blankSender, [], "1"));

        Assert.Equal(HttpStatusCode.BadRequest, refusal.StatusCode);
        Assert.Contains("from.email", refusal.Message);
    }

    [Fact]
    public void Credentials_round_trip_and_legacy_values_are_upgraded_once()
    {
        var current = CredentialProtection.Protect("senha-ftp");
        var legacy = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes("senha-antiga"),
            Encoding.UTF8.GetBytes(BackupPathLayout.LegacyApplicationId), DataProtectionScope.CurrentUser));
        var changed = Convert.FromBase64String(current);
        changed[^1] ^= 1;

        var upgraded = CredentialProtection.TryUpgradeLegacy(legacy);

        Assert.Equal("senha-ftp", CredentialProtection.Unprotect(current));
        Assert.Equal("senha-antiga", CredentialProtection.Unprotect(upgraded!));
        Assert.Null(CredentialProtection.TryUpgradeLegacy(upgraded));
        Assert.Null(CredentialProtection.TryUpgradeLegacy(" "));
        Assert.Null(CredentialProtection.TryUpgradeLegacy("não é base64"));
        Assert.Null(CredentialProtection.TryUpgradeLegacy(Convert.ToBase64String(changed)));
        Assert.ThrowsAny<CryptographicException>(() => CredentialProtection.Unprotect(legacy));
    }
}
