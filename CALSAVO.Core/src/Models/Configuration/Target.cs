namespace CALSAVO.Core.Models.Configuration;

/// <summary>Where the files of a run are delivered: a folder, mail, a webhook or a plugin.</summary>
public class Target : IConfigurationItem
{
    public enum TargetType { File, Mail, Webhook, Plugin }

    /// <summary>Mirrors MailKit's SecureSocketOptions; null means Auto.</summary>
    public enum MailSecurity { Auto, None, StartTls, SslOnConnect }

    public const int DEFAULT_SMTP_PORT = 587;
    public const string DEFAULT_SUBJECT = "CALSAVO {job}: {rows} rows from {databases} databases";

    public string Name { get; set; } = string.Empty;
    public TargetType Type { get; set; }
    public string? Description { get; set; }

    // File
    public string? Directory { get; set; }

    // Mail
    public string? SmtpHost { get; set; }
    public int? SmtpPort { get; set; }
    public MailSecurity? Security { get; set; }
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string? From { get; set; }
    public List<string>? To { get; set; }
    public List<string>? Cc { get; set; }
    public string? Subject { get; set; }

    // Webhook
    public string? Url { get; set; }
    public string? Method { get; set; }
    public Dictionary<string, string>? Headers { get; set; }

    // Plugin
    public string? Plugin { get; set; }
    public Dictionary<string, string>? Settings { get; set; }

    /// <summary>One line telling where the files go.</summary>
    public string DescribeDestination() => Type switch
    {
        TargetType.File => Directory ?? string.Empty,
        TargetType.Mail => $"{string.Join(", ", To ?? [])} via {SmtpHost}:{SmtpPort ?? DEFAULT_SMTP_PORT}",
        TargetType.Webhook => $"{Method ?? "POST"} {Url}",
        TargetType.Plugin => $"plugin {Plugin}",
        _ => string.Empty
    };
}
