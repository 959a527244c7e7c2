/*
 * Holds the serializable data of the backup planner: settings with sources, schedule, retention,
 * theme colours and FTP options, plus the user profile. It also holds the configuration backup
 * envelope that bundles those two, support and donation details, and records of runs, manifests,
 * logs, errors and tickets. Properties marked JsonIgnore are computed from stored ones and never
 * written. BackupSettings.Normalize repairs nulls left by deserialization and moves the flat
 * colour properties into DarkColors. BackupSettings.Clone gives a copy whose sources, palettes and
 * FTP settings can be edited without touching the original.
 */
using System.Text.Json.Serialization;
using AutoBackupPlanner.Core.Services;

namespace AutoBackupPlanner.Core.Models;

public sealed class BackupSource
{
    /// <summary>
    /// Each new source gets a fresh GUID; a deserialized value replaces it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Path { get; set; } = string.Empty;
    public BackupSourceKind Kind { get; set; }
}

public sealed class ThemeColors
{
    /// <summary>
    /// These initializers form the dark palette, which is why DarkDefaults just returns a new
    /// instance.
    /// </summary>
    public string HoverButtonBackgroundColor { get; set; } = "#252526";
    public string HoverButtonForegroundColor { get; set; } = "#4EC9B0";
    public string ProtectedSpaceOkColor { get; set; } = "#4EC9B0";
    public string ProtectedSpaceWarningColor { get; set; } = "#CCA700";
    public string ProtectedSpaceDangerColor { get; set; } = "#F48771";

    public static ThemeColors DarkDefaults() => new();

    public static ThemeColors LightDefaults() => new()
    {
        HoverButtonBackgroundColor = "#E3E3E6",
        HoverButtonForegroundColor = "#0067C0",
        ProtectedSpaceOkColor = "#0F7B6C",
        ProtectedSpaceWarningColor = "#9D5D00",
        ProtectedSpaceDangerColor = "#C42B1C"
    };

    /// <summary>
    /// A memberwise copy is fully independent here because every field is an immutable string.
    /// </summary>
    public ThemeColors Clone() => (ThemeColors)MemberwiseClone();

    /// <summary>
    /// Yields the five colours in declaration order, as a new sequence on each call.
    /// </summary>
    public IEnumerable<string> All() =>
    [
        HoverButtonBackgroundColor,
        HoverButtonForegroundColor,
        ProtectedSpaceOkColor,
        ProtectedSpaceWarningColor,
        ProtectedSpaceDangerColor
    ];
}

public sealed class FtpSettings
{
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 21;
    public string Username { get; set; } = string.Empty;
    public string? PasswordProtected { get; set; }
    public string RemoteDirectory { get; set; } = "/";
    public FtpEncryption Encryption { get; set; } = FtpEncryption.Explicit;
    public bool Validated { get; set; }
    public DateTimeOffset? ValidatedAtUtc { get; set; }
    public bool AutoUpload { get; set; }

    /// <summary>
    /// Only Host and Username must be non-blank; the port, password and directory are not
    /// considered.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Host) && !string.IsNullOrWhiteSpace(Username);

    /// <summary>
    /// Each flag builds on the previous one: available needs configured plus Validated, and active
    /// needs available plus AutoUpload. None is serialized, so each always reflects the stored
    /// fields.
    /// </summary>
    [JsonIgnore]
    public bool IsAvailable =>
        IsConfigured && Validated;

    [JsonIgnore]
    public bool IsActive =>
        IsAvailable && AutoUpload;

    /// <summary>
    /// A shallow copy suffices because every member is a string or a value type.
    /// </summary>
    public FtpSettings Clone() => (FtpSettings)MemberwiseClone();
}

public sealed class BackupSettings
{
    public List<BackupSource> Sources { get; set; } = [];
    public string DestinationPath { get; set; } = string.Empty;
    /// <summary>
    /// A file that omits these gets IntervalHours 6, StartTime 09:00 and RetentionDays 30.
    /// </summary>
    public int IntervalHours { get; set; } = 6;
    public TimeOnly StartTime { get; set; } = new(9, 0);
    public int RetentionDays { get; set; } = 30;
    public bool StartWithWindows { get; set; } = true;
    public AppTheme Theme { get; set; }
    public ThemeColors DarkColors { get; set; } = ThemeColors.DarkDefaults();
    public ThemeColors LightColors { get; set; } = ThemeColors.LightDefaults();
    public FtpSettings Ftp { get; set; } = new();
    public string? SendGridApiKeyProtected { get; set; }
    public string? SendGridSenderProtected { get; set; }
    public DateTimeOffset? LastConfigurationBackupAtUtc { get; set; }

    /// <summary>
    /// These flat colour properties are read when present and omitted on write while null;
    /// Normalize empties them, so a saved file stops carrying them.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HoverButtonBackgroundColor { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HoverButtonForegroundColor { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProtectedSpaceOkColor { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProtectedSpaceWarningColor { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ProtectedSpaceDangerColor { get; set; }

    [JsonIgnore]
    public ThemeColors CurrentColors => Theme == AppTheme.Light ? LightColors : DarkColors;

    /// <summary>
    /// Call after deserialization, because a JSON null replaces these initializers, and Clone and
    /// CurrentColors dereference them. Returns the same instance so it can be chained onto the
    /// deserialize call.
    /// </summary>
    public BackupSettings Normalize()
    {
        Sources ??= [];
        DestinationPath ??= string.Empty;

        DarkColors ??= ThemeColors.DarkDefaults();
        LightColors ??= ThemeColors.LightDefaults();
        Ftp ??= new FtpSettings();
        Ftp.Host ??= string.Empty;
        Ftp.Username ??= string.Empty;
        Ftp.RemoteDirectory ??= "/";

        // Promove valores da propriedade legada para o tema Escuro, preservando o Claro.
        if (HoverButtonBackgroundColor is not null) DarkColors.HoverButtonBackgroundColor = HoverButtonBackgroundColor;
        if (HoverButtonForegroundColor is not null) DarkColors.HoverButtonForegroundColor = HoverButtonForegroundColor;
        if (ProtectedSpaceOkColor is not null) DarkColors.ProtectedSpaceOkColor = ProtectedSpaceOkColor;
        if (ProtectedSpaceWarningColor is not null) DarkColors.ProtectedSpaceWarningColor = ProtectedSpaceWarningColor;
        if (ProtectedSpaceDangerColor is not null) DarkColors.ProtectedSpaceDangerColor = ProtectedSpaceDangerColor;
        // Cleared after copying, so a later save omits them and a second Normalize does not copy
        // them again.
        HoverButtonBackgroundColor = null;
        HoverButtonForegroundColor = null;
        ProtectedSpaceOkColor = null;
        ProtectedSpaceWarningColor = null;
        ProtectedSpaceDangerColor = null;

        return this;
    }

    public BackupSettings Clone()
    {
        // Sources, both palettes and the FTP settings are new objects, so edits to the clone leave
        // the original unchanged. The flat colour properties are not copied and stay null in the
        // clone.
        return new BackupSettings
        {
            Sources = Sources.Select(source => new BackupSource
            {
                Id = source.Id,
                Path = source.Path,
                Kind = source.Kind
            }).ToList(),
            DestinationPath = DestinationPath,
            IntervalHours = IntervalHours,
            StartTime = StartTime,
            RetentionDays = RetentionDays,
            StartWithWindows = StartWithWindows,
            Theme = Theme,
            DarkColors = DarkColors.Clone(),
            LightColors = LightColors.Clone(),
            Ftp = Ftp.Clone(),
            SendGridApiKeyProtected = SendGridApiKeyProtected,
            SendGridSenderProtected = SendGridSenderProtected,
            LastConfigurationBackupAtUtc = LastConfigurationBackupAtUtc
        };
    }
}

/// <summary>
/// Perfil completo do usuário. A mesma estrutura é usada no perfil local
/// e no backup de configurações.
/// </summary>
public sealed class UserProfile
{
    public ProfilePersonType PersonType { get; set; }
    public string SocialName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string LegalName { get; set; } = string.Empty;
    public string TradeName { get; set; } = string.Empty;
    public string CompanyWebsite { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public bool MobileHasWhatsApp { get; set; }
    /// <summary>
    /// Null means no document is chosen; UserProfileValidator then requires DocumentNumber to be
    /// blank.
    /// </summary>
    public ProfileDocumentType? DocumentType { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
    /// <summary>
    /// Each image pairs raw bytes with a MIME type; the validator accepts only PNG or JPEG bytes of
    /// up to 2 MB and rejects a type given without bytes.
    /// </summary>
    public string? ProfilePhotoMimeType { get; set; }
    public byte[]? ProfilePhotoData { get; set; }
    public string? CompanyLogoMimeType { get; set; }
    public byte[]? CompanyLogoData { get; set; }

    // Compatibilidade superficial: a exibição calculada não é serializada.
    [JsonIgnore]
    public string DisplayName => PersonType == ProfilePersonType.LegalEntity
        ? FirstNonEmpty(TradeName, LegalName)
        : FirstNonEmpty(SocialName, FullName);

    /// <summary>
    /// Returns preferred unless it is null, empty or whitespace, and otherwise returns fallback
    /// even if that is blank too. So DisplayName gives TradeName then LegalName for legal persons,
    /// and SocialName then FullName for every other type.
    /// </summary>
    private static string FirstNonEmpty(string preferred, string fallback) =>
        string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
}

/// <summary>
/// Conteúdo do arquivo gerado por Configurações > Backup.
/// </summary>
public sealed class ConfigurationBackup
{
    /// <summary>
    /// Two format strings and an inclusive schema version range of 1 to 2 are declared here; new
    /// instances carry ExpectedFormat and version 2.
    /// </summary>
    public const string ExpectedFormat = "AutoBackup Planner configuration backup";
    public const string LegacyFormat = "AutoBackup WelroNix configuration backup";
    public const int CurrentSchemaVersion = 2;
    public const int MinimumSchemaVersion = 1;

    public string Format { get; set; } = ExpectedFormat;
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// Set when the object is constructed; a deserialized value overwrites it.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public BackupSettings Settings { get; set; } = new();
    public UserProfile Profile { get; set; } = new();
}

/// <summary>Informações públicas da versão utilizadas para suporte e doação.</summary>
public sealed class PlannerInfo
{
    public BackupSupportContact Support { get; set; } = new();
    public DonationInfo Donation { get; set; } = new();
}

public sealed class DonationInfo
{
    public string PixKey { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

public sealed class BackupSupportContact
{
    public const string Closed = "FECHADO";

    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Celular { get; set; } = string.Empty;
    public bool CelularHasWhatsApp { get; set; }
    public TimeOnly WeekdayStart { get; set; } = new(9, 0);
    public TimeOnly WeekdayEnd { get; set; } = new(18, 0);
    public TimeOnly SaturdayStart { get; set; } = new(9, 0);
    public TimeOnly SaturdayEnd { get; set; } = new(12, 0);
    public TimeOnly SundayStart { get; set; } = new(9, 0);
    public TimeOnly SundayEnd { get; set; } = new(12, 0);
    public bool Monday { get; set; }
    public bool Tuesday { get; set; }
    public bool Wednesday { get; set; }
    public bool Thursday { get; set; }
    public bool Friday { get; set; }
    public bool Saturday { get; set; }
    public bool Sunday { get; set; }

    /// <summary>
    /// All five weekdays collapse into one entry; otherwise each chosen weekday is listed with the
    /// shared weekday hours. With Monday to Saturday on, Sunday off and the default hours, the
    /// result is "Segunda a sexta: 09:00 às 18:00; Sábado: 09:00 às 12:00; Domingo: FECHADO".
    /// </summary>
    public string GetAvailabilityDescription()
    {
        // With no day chosen, a fixed message is returned instead of an empty string.
        if (!Monday && !Tuesday && !Wednesday && !Thursday && !Friday && !Saturday && !Sunday)
            return "Sem horário de atendimento informado.";

        var parts = new List<string>();
        if (Monday && Tuesday && Wednesday && Thursday && Friday)
            parts.Add($"Segunda a sexta: {FormatHours(WeekdayStart, WeekdayEnd)}");
        else
        {
            if (Monday) parts.Add($"Segunda: {FormatHours(WeekdayStart, WeekdayEnd)}");
            if (Tuesday) parts.Add($"Terça: {FormatHours(WeekdayStart, WeekdayEnd)}");
            if (Wednesday) parts.Add($"Quarta: {FormatHours(WeekdayStart, WeekdayEnd)}");
            if (Thursday) parts.Add($"Quinta: {FormatHours(WeekdayStart, WeekdayEnd)}");
            if (Friday) parts.Add($"Sexta: {FormatHours(WeekdayStart, WeekdayEnd)}");
        }

        // When both weekend days are off they collapse into one closed entry; otherwise both days
        // are always listed, and the one that is off shows Closed.
        if (!Saturday && !Sunday)
            parts.Add($"Sábado e domingo: {Closed}");
        else
        {
            parts.Add($"Sábado: {(Saturday ? FormatHours(SaturdayStart, SaturdayEnd) : Closed)}");
            parts.Add($"Domingo: {(Sunday ? FormatHours(SundayStart, SundayEnd) : Closed)}");
        }

        return string.Join("; ", parts);
    }

    /// <summary>
    /// Uses 24-hour hours and minutes, such as "09:00 às 18:00".
    /// </summary>
    private static string FormatHours(TimeOnly start, TimeOnly end) =>
        $"{start:HH:mm} às {end:HH:mm}";
}

public sealed class BackupLogEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? RunId { get; set; }
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public BackupLogLevel Level { get; set; }
    public string Event { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? SourcePath { get; set; }
    public string? DestinationPath { get; set; }
    public long? Bytes { get; set; }
    public int? Files { get; set; }

    /// <summary>
    /// Converts the stored UTC time to the machine's local zone on every read and formats it day
    /// first, with seconds.
    /// </summary>
    [JsonIgnore]
    public string TimestampLocalText => TimestampUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
}

public sealed class SystemErrorRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    [JsonIgnore]
    public string TimestampLocalText => TimestampUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");
    public string Event { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Status is free text that defaults to "Aberto".
    /// </summary>
    public string Status { get; set; } = SystemErrorLogStore.OpenStatus;
}

public sealed class BackupRun
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FolderName { get; set; } = string.Empty;
    public string DestinationPath { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Null until a finish time is set.
    /// </summary>
    public DateTime? FinishedAtUtc { get; set; }
    public BackupExecutionStatus Status { get; set; }
    public int FilesCopied { get; set; }
    public long BytesCopied { get; set; }
    public List<string> Sources { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public DateTime? FtpUploadedAtUtc { get; set; }
    public string? FtpRemotePath { get; set; }
    public string? FtpError { get; set; }

    [JsonIgnore]
    public string StartedAtLocalText => StartedAtUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss");

    /// <summary>
    /// Maps each known status to a Portuguese label; any other value falls back to the enum name.
    /// </summary>
    [JsonIgnore]
    public string StatusLabel => Status switch
    {
        BackupExecutionStatus.Running => "Em andamento",
        BackupExecutionStatus.Success => "Sucesso",
        BackupExecutionStatus.Incomplete => "Incompleto",
        BackupExecutionStatus.Failed => "Erro",
        BackupExecutionStatus.Cancelled => "Cancelado",
        _ => Status.ToString()
    };
}

/// <summary>
/// Carries the same outcome fields as BackupRun, plus RunId and an application identifier.
/// </summary>
public sealed class BackupManifest
{
    /// <summary>
    /// A constant default stamped on every new manifest; RunId and CreatedAtUtc have no defaults,
    /// so they stay Guid.Empty and DateTime.MinValue unless assigned.
    /// </summary>
    public string ApplicationId { get; set; } = BackupPathLayout.ApplicationId;
    public Guid RunId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    public BackupExecutionStatus Status { get; set; }
    public int FilesCopied { get; set; }
    public long BytesCopied { get; set; }
    public List<string> Sources { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public DateTime? FtpUploadedAtUtc { get; set; }
    public string? FtpRemotePath { get; set; }
    public string? FtpError { get; set; }
}

public sealed class SupportTicket
{
    /// <summary>
    /// Each instance gets a new GUID string, separate from the integer Id, which stays 0 until set.
    /// </summary>
    public string Identifier { get; set; } = Guid.NewGuid().ToString();
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Celular { get; set; } = string.Empty;
    public bool AcceptedDataSubmission { get; set; }
    public bool PrefersWhatsApp { get; set; }
    public string TextoRelato { get; set; } = string.Empty;
    public DateTimeOffset SubmittedAt { get; set; }
    public string? RelatoHtml { get; set; }
    public string? Foto { get; set; }
    public string? AttachmentPath { get; set; }
}
