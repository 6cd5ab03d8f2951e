/*
 * Sends the files produced by a job run to one configured target. DeliverAsync validates the
 * target with TargetValidator, then picks a path by its type: copying into a folder, one mail with
 * every file attached, one HTTP request per file, or a target plugin, and wraps any failure except
 * requested cancellation in a TargetResult. SendTestAsync writes a throwaway text file in a
 * temporary folder and runs it through the same DeliverAsync. Secret references in passwords,
 * URLs, headers and plugin settings are resolved through SecretResolver at delivery time.
 */
using System.Net.Http.Headers;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace CALSAVO.Core.Targets;

/// <summary>What a delivery hands a target: the files and the figures for the placeholders.</summary>
public class DeliveryRequest
{
    /// <summary>
    /// The workspace folder, against which a relative File target directory is resolved.
    /// </summary>
    public required string WorkingDirectory { get; init; }
    public required Job Job { get; init; }
    public IReadOnlyList<string> Files { get; init; } = [];
    /// <summary>
    /// These three figures fill the {rows}, {databases} and {failed} placeholders of the mail
    /// subject and the summary line of the mail body.
    /// </summary>
    public int TotalRows { get; init; }
    public int DatabaseCount { get; init; }
    public int FailedCount { get; init; }
}

/// <summary>Delivers the files of a run to a target: a folder, mail, a webhook or a target plugin.</summary>
public class TargetDeliveryService(SecretResolver secrets, PluginCatalog plugins)
{
    /// <summary>
    /// One client is shared by every webhook request of every delivery instead of being created per
    /// call.
    /// </summary>
    private static readonly HttpClient HTTP = new();

    /// <summary>Delivers the files to one target; a failure comes back in the result.</summary>
    public async Task<TargetResult> DeliverAsync(Target target, DeliveryRequest request, CancellationToken cancellationToken = default)
    {
        try
        {
            // Validation runs first, so each send method can count on the fields its type needs
            // being present, which is why they use ! on them.
            var problem = TargetValidator.Validate(target, plugins);
            if (problem is not null)
            {
                return new TargetResult { TargetName = target.Name, Succeeded = false, Message = problem };
            }

            // Any type other than File, Mail and Webhook goes to the plugin path; Validate has
            // already rejected types it does not know.
            var message = target.Type switch
            {
                Target.TargetType.File => CopyFiles(target, request),
                Target.TargetType.Mail => await SendMailAsync(target, request, cancellationToken),
                Target.TargetType.Webhook => await SendWebhookAsync(target, request, cancellationToken),
                _ => await RunPluginAsync(target, request, cancellationToken),
            };
            return new TargetResult { TargetName = target.Name, Succeeded = true, Message = message };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation the caller asked for propagates; an OperationCanceledException
            // from elsewhere, such as an HttpClient timeout, becomes a failed result below.
            throw;
        }
        catch (Exception e)
        {
            // Every other error, from a malformed address to a failed HTTP status, comes back as
            // the result message instead of being thrown.
            return new TargetResult { TargetName = target.Name, Succeeded = false, Message = e.Message };
        }
    }

    /// <summary>Sends one small test file; a failure comes back in the result.</summary>
    public async Task<TargetResult> SendTestAsync(Target target, string workingDirectory, CancellationToken cancellationToken = default)
    {
        // A GUID-named folder keeps concurrent tests from sharing files.
        var folder = Path.Combine(Path.GetTempPath(), "calsavo-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "calsavo-test.txt");
            await File.WriteAllTextAsync(file, $"Test file from CALSAVO for target {target.Name}, sent {DateTime.Now:yyyy-MM-dd HH:mm:ss}.{Environment.NewLine}", cancellationToken);
            // The test runs through DeliverAsync under a job named test with zero counts, so
            // validation and placeholders behave as in a real delivery.
            return await DeliverAsync(target, new DeliveryRequest { WorkingDirectory = workingDirectory, Job = new Job { Name = "test" }, Files = [file] }, cancellationToken);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only file-system errors from creating the test file land here, since DeliverAsync
            // returns its own failures as results.
            return new TargetResult { TargetName = target.Name, Succeeded = false, Message = e.Message };
        }
        finally
        {
            // Cleanup runs whether delivery succeeded or not; a folder that cannot be removed is
            // left behind instead of failing the test.
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>The folder a File target copies into: its directory, relative to the workspace when not absolute.</summary>
    public static string FolderOf(Target target, string workingDirectory) => Path.GetFullPath(Path.Combine(workingDirectory, target.Directory!));

    private static string CopyFiles(Target target, DeliveryRequest request)
    {
        // Path.Combine drops the workspace when Directory is absolute: workspace /w with output
        // gives /w/output, while /data stays /data; GetFullPath also resolves .. segments.
        var directory = FolderOf(target, request.WorkingDirectory);
        Directory.CreateDirectory(directory);
        foreach (var file in request.Files)
        {
            var destination = Path.Combine(directory, Path.GetFileName(file));
            // A file that already lies in the destination folder is not copied onto itself, which
            // File.Copy would reject; this happens when the files were written straight into the
            // target folder.
            if (!string.Equals(Path.GetFullPath(file), destination, StringComparison.Ordinal))
            {
                File.Copy(file, destination, overwrite: true);
            }
        }
        // The count includes files skipped because they were already in place.
        return $"Copied {request.Files.Count} file(s) to {directory}";
    }

    private async Task<string> SendMailAsync(Target target, DeliveryRequest request, CancellationToken cancellationToken)
    {
        var message = new MimeMessage();
        // MailboxAddress.Parse throws on a malformed address, which DeliverAsync turns into a
        // failed result.
        message.From.Add(MailboxAddress.Parse(target.From!));
        // Blank entries in To and Cc are skipped; Validate has ensured at least one non-blank To.
        message.To.AddRange(target.To!.Where(a => !string.IsNullOrWhiteSpace(a)).Select(MailboxAddress.Parse));
        message.Cc.AddRange((target.Cc ?? []).Where(a => !string.IsNullOrWhiteSpace(a)).Select(MailboxAddress.Parse));
        // Placeholders are plain text replacements: a subject {job}: {rows} rows for job sales
        // with 120 rows becomes sales: 120 rows.
        message.Subject = (target.Subject ?? Target.DEFAULT_SUBJECT)
            .Replace("{job}", request.Job.Name)
            .Replace("{rows}", request.TotalRows.ToString())
            .Replace("{databases}", request.DatabaseCount.ToString())
            .Replace("{failed}", request.FailedCount.ToString())
            .Replace("{date}", DateTime.Now.ToString("yyyy-MM-dd"));

        var body = new BodyBuilder
        {
            TextBody = $"Job {request.Job.Name}: {request.TotalRows} rows from {request.DatabaseCount} databases, {request.FailedCount} failed.{Environment.NewLine}"
                + $"Attached: {string.Join(", ", request.Files.Select(Path.GetFileName))}{Environment.NewLine}",
        };
        foreach (var file in request.Files)
        {
            // Each file becomes an attachment of the single message.
            await body.Attachments.AddAsync(file, cancellationToken);
        }
        message.Body = body.ToMessageBody();

        // An unset or unrecognised setting uses Auto, which lets MailKit choose the encryption
        // from the port.
        var security = target.Security switch
        {
            Target.MailSecurity.None => SecureSocketOptions.None,
            Target.MailSecurity.StartTls => SecureSocketOptions.StartTls,
            Target.MailSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
            _ => SecureSocketOptions.Auto,
        };
        var port = target.SmtpPort ?? Target.DEFAULT_SMTP_PORT;
        using var client = new SmtpClient();
        await client.ConnectAsync(target.SmtpHost!, port, security, cancellationToken);
        // Authentication happens only when a user name is set; a password that resolves to null is
        // sent as empty.
        if (!string.IsNullOrWhiteSpace(target.UserName))
        {
            await client.AuthenticateAsync(target.UserName, secrets.Resolve(target.Password) ?? string.Empty, cancellationToken);
        }
        await client.SendAsync(message, cancellationToken);
        // Disconnecting with quit set to true sends QUIT so the server ends the session in order.
        await client.DisconnectAsync(true, cancellationToken);
        return $"Mailed {request.Files.Count} file(s) to {string.Join(", ", message.To.Mailboxes.Select(m => m.Address))} via {target.SmtpHost}:{port}";
    }

    private async Task<string> SendWebhookAsync(Target target, DeliveryRequest request, CancellationToken cancellationToken)
    {
        // The URL may hold secret references; it is resolved once for all files.
        var url = secrets.Resolve(target.Url)!;
        // Only PUT, in any casing, changes the method; null or POST sends POST.
        var method = target.Method?.Equals("PUT", StringComparison.OrdinalIgnoreCase) == true ? HttpMethod.Put : HttpMethod.Post;
        // Header values are resolved once before the loop and reused for each file.
        var headers = (target.Headers ?? []).Select(h => (h.Key, Value: secrets.Resolve(h.Value) ?? string.Empty)).ToList();

        foreach (var file in request.Files)
        {
            // The {file} and {job} placeholders are percent-escaped per file, so report 1.csv
            // appears as report%201.csv in the URL.
            var uri = url
                .Replace("{file}", Uri.EscapeDataString(Path.GetFileName(file)))
                .Replace("{job}", Uri.EscapeDataString(request.Job.Name));
            await using var content = File.OpenRead(file);
            // Each file is streamed as the body of its own request.
            using var message = new HttpRequestMessage(method, uri) { Content = new StreamContent(content) };
            message.Content.Headers.ContentType = new MediaTypeHeaderValue(ContentType(file));
            foreach (var (name, value) in headers)
            {
                // Content headers such as Content-Type are refused on the request headers, so they
                // move to the content, replacing the type guessed from the extension.
                if (!message.Headers.TryAddWithoutValidation(name, value))
                {
                    message.Content.Headers.Remove(name);
                    message.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }

            using var response = await HTTP.SendAsync(message, cancellationToken);
            // A non-success status stops the loop: files already sent stay sent and the rest are
            // not sent.
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{method} {Path.GetFileName(file)}: {(int)response.StatusCode} {response.ReasonPhrase}");
            }
        }
        // The message names the host of the resolved URL, or the target name when the URL does not
        // parse as absolute.
        return $"Sent {request.Files.Count} file(s) to {(Uri.TryCreate(url, UriKind.Absolute, out var sent) ? sent.Host : target.Name)}";
    }

    private async Task<string> RunPluginAsync(Target target, DeliveryRequest request, CancellationToken cancellationToken)
    {
        // Validate has confirmed the plugin is installed, hence the !.
        var plugin = plugins.Find(target.Plugin)!;
        var settings = new Dictionary<string, string>();
        // Manifest defaults go in first so target settings can override them; only the target's
        // own values are resolved as secrets.
        foreach (var setting in plugin.Manifest.Settings ?? [])
        {
            if (setting.Default is not null)
                settings[setting.Name] = setting.Default;
        }
        foreach (var (name, value) in target.Settings ?? [])
        {
            settings[name] = secrets.Resolve(value) ?? string.Empty;
        }

        var printed = await PluginRunner.DeliverAsync(plugin, request.Job, request.Files, settings, cancellationToken);
        // Whatever the plugin printed becomes the message; when it printed nothing a generic one
        // is used.
        return printed.Length > 0 ? printed : $"Plugin {plugin.Manifest.Name} delivered {request.Files.Count} file(s)";
    }

    /// <summary>
    /// The extension is matched ignoring case, and anything unlisted is sent as
    /// application/octet-stream.
    /// </summary>
    private static string ContentType(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".csv" => "text/csv",
        ".json" => "application/json",
        ".html" => "text/html",
        ".txt" => "text/plain",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream",
    };
}
