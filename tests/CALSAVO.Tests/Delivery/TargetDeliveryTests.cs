/*
 * Tests TargetDeliveryService, which delivers a run's files to File, Mail and Webhook targets. The
 * mail and webhook targets talk to servers started on localhost, a Python SMTP server and an
 * HttpListener. Failures come back as results, and TargetValidator checks each target type's
 * required settings. The Run helper writes real files and builds the DeliveryRequest whose job
 * name and counts fill the placeholders.
 */
using System.Diagnostics;
using System.Net;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Targets;
using CALSAVO.Tests.Running;
using MimeKit;

namespace CALSAVO.Tests.Delivery;

[Collection("Environment")]
public class TargetDeliveryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("calsavo-delivery-").FullName;
    private readonly EnvironmentVariables _environment = new();
    /// <summary>
    /// The service gets a new PluginCatalog; no plugin target is delivered in these tests.
    /// </summary>
    private readonly TargetDeliveryService _service = new(new SecretResolver(), new PluginCatalog());

    public TargetDeliveryTests() => _environment.Set("XDG_CONFIG_HOME", Path.Combine(_folder, "config"));

    public void Dispose()
    {
        _environment.Dispose();
        Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Each name becomes a file under run/ holding "content of &lt;name&gt;". The counts 42, 3 and
    /// 1 fill the {rows}, {databases} and {failed} placeholders.
    /// </summary>
    private DeliveryRequest Run(params string[] names)
    {
        var files = names.Select(name =>
        {
            var path = Path.Combine(_folder, "run", name);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "content of " + name);
            return path;
        }).ToList();
        return new DeliveryRequest { WorkingDirectory = _folder, Job = new Job { Name = "sales report" }, Files = files, TotalRows = 42, DatabaseCount = 3, FailedCount = 1 };
    }

    [Fact]
    public async Task File_target_copies_the_files_into_its_folder_relative_to_the_workspace()
    {
        // The relative directory "output" is resolved against the request's WorkingDirectory, not
        // the process's current directory.
        var result = await _service.DeliverAsync(new Target { Name = "output", Type = Target.TargetType.File, Directory = "output" }, Run("a.csv", "a.json"));

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal("output", result.TargetName);
        Assert.Equal("content of a.csv", File.ReadAllText(Path.Combine(_folder, "output", "a.csv")));
        Assert.True(File.Exists(Path.Combine(_folder, "output", "a.json")));
    }

    [Fact]
    public async Task Mail_target_sends_one_message_with_the_files_attached_and_the_subject_filled()
    {
        var port = RunningHosts.ClosedPort();
        var inbox = Directory.CreateDirectory(Path.Combine(_folder, "inbox")).FullName;
        var script = Path.Combine(_folder, "smtp.py");
        // The SMTP server saves each message's raw data as a numbered .eml file in the inbox
        // folder. It prints "ready" once listening and stops when stdin ends.
        File.WriteAllText(script, """
            import os, sys
            from aiosmtpd.controller import Controller
            class Keep:
                async def handle_DATA(self, server, session, envelope):
                    name = os.path.join(sys.argv[2], str(len(os.listdir(sys.argv[2]))) + ".eml")
                    with open(name, "wb") as f:
                        f.write(envelope.original_content)
                    return "250 OK"
            controller = Controller(Keep(), hostname="127.0.0.1", port=int(sys.argv[1]))
            controller.start()
            print("ready", flush=True)
            sys.stdin.read()
            controller.stop()
            """);
        // stdout is redirected so the test can wait for "ready", and stdin so the server keeps
        // reading until it is killed.
        using var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", [script, port.ToString(), inbox])
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        try
        {
            // Sending only after "ready" keeps the connection from being refused while the server
            // starts.
            Assert.Equal("ready", await smtp.StandardOutput.ReadLineAsync());
            var target = new Target
            {
                Name = "mail", Type = Target.TargetType.Mail, SmtpHost = "127.0.0.1", SmtpPort = port,
                From = "calsavo@example.test", To = ["a@example.test", "b@example.test"], Cc = ["c@example.test"],
                Subject = "{job}: {rows} rows, {databases} databases, {failed} failed on {date}",
            };

            var result = await _service.DeliverAsync(target, Run("a.csv", "a.xlsx"));

            Assert.True(result.Succeeded, result.Message);
            var message = MimeMessage.Load(Assert.Single(Directory.GetFiles(inbox)));
            // Subject placeholders are filled from the request, with today's local date as
            // yyyy-MM-dd: "sales report: 42 rows, 3 databases, 1 failed on <date>".
            Assert.Equal($"sales report: 42 rows, 3 databases, 1 failed on {DateTime.Now:yyyy-MM-dd}", message.Subject);
            Assert.Equal(["a@example.test", "b@example.test"], message.To.Mailboxes.Select(m => m.Address));
            Assert.Equal("c@example.test", Assert.Single(message.Cc.Mailboxes).Address);
            // Both files go as attachments of a single message, in order.
            Assert.Equal(["a.csv", "a.xlsx"], message.Attachments.OfType<MimePart>().Select(a => a.FileName));
        }
        finally
        {
            // Killed in finally, so the server does not outlive a failed assertion.
            smtp.Kill();
        }
    }

    [Fact]
    public async Task Webhook_target_sends_one_request_per_file_with_the_headers_and_secrets_resolved()
    {
        _environment.Set("CALSAVO_SECRET_HOOK_TOKEN", "s3cret");
        var port = RunningHosts.ClosedPort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The serving task fills this list, and it is read only after that task is awaited.
        var received = new List<(string Method, string Path, string? Auth, string Body)>();
        var serving = Task.Run(async () =>
        {
            // Exactly two requests are served, one for each file, and each gets a 204 response.
            for (var i = 0; i < 2; i++)
            {
                var context = await listener.GetContextAsync();
                using var reader = new StreamReader(context.Request.InputStream);
                received.Add((context.Request.HttpMethod, context.Request.RawUrl!, context.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
                context.Response.StatusCode = 204;
                context.Response.Close();
            }
        });
        var target = new Target
        {
            Name = "hook", Type = Target.TargetType.Webhook, Method = "PUT",
            Url = $"http://127.0.0.1:{port}/in/{{job}}/{{file}}",
            Headers = new() { ["Authorization"] = "Bearer {secret:hook-token}" },
        };

        // The space in "a b.csv" checks the escaping.
        var result = await _service.DeliverAsync(target, Run("a b.csv", "a.json"));
        await serving;

        Assert.True(result.Succeeded, result.Message);
        Assert.Equal(
            [("PUT", "/in/sales%20report/a%20b.csv", "Bearer s3cret", "content of a b.csv"), ("PUT", "/in/sales%20report/a.json", "Bearer s3cret", "content of a.json")],
            received);
    }

    [Fact]
    public async Task Failures_come_back_as_a_message_instead_of_an_exception()
    {
        // Three targets that cannot deliver: SMTP on a closed port, a header whose secret is not
        // set, and a File target with no directory.
        var closed = RunningHosts.ClosedPort();
        var mail = new Target { Name = "mail", Type = Target.TargetType.Mail, SmtpHost = "127.0.0.1", SmtpPort = closed, From = "a@example.test", To = ["b@example.test"] };
        var secretless = new Target { Name = "hook", Type = Target.TargetType.Webhook, Url = "http://127.0.0.1:9/", Headers = new() { ["X-Key"] = "{secret:calsavo-test-unset}" } };
        var invalid = new Target { Name = "folder", Type = Target.TargetType.File };

        foreach (var target in new[] { mail, secretless, invalid })
        {
            // SendTestAsync reports each failure as an unsuccessful result with a message; none of
            // them throws.
            var result = await _service.SendTestAsync(target, _folder);
            Assert.False(result.Succeeded);
            Assert.False(string.IsNullOrWhiteSpace(result.Message));
        }

        // A test delivery to a File target creates the missing folder and leaves exactly one file
        // in it.
        var test = await _service.SendTestAsync(new Target { Name = "share", Type = Target.TargetType.File, Directory = Path.Combine(_folder, "share") }, _folder);
        Assert.True(test.Succeeded, test.Message);
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "share")));
    }

    [Theory]
    [InlineData(Target.TargetType.File, null, null, null, "folder")]
    [InlineData(Target.TargetType.Mail, null, "a@example.test", "b@example.test", "SMTP server")]
    [InlineData(Target.TargetType.Mail, "smtp.example.test", null, "b@example.test", "sender")]
    [InlineData(Target.TargetType.Mail, "smtp.example.test", "a@example.test", null, "recipient")]
    [InlineData(Target.TargetType.Webhook, "ftp://example.test/{file}", null, null, "http")]
    [InlineData(Target.TargetType.Webhook, "https://{secret:host}/in/{file}", "GET", null, "POST or PUT")]
    [InlineData(Target.TargetType.Plugin, null, null, null, "plugin")]
    [InlineData(Target.TargetType.Plugin, "not-installed", null, null, "not installed")]
    [InlineData(Target.TargetType.File, "output", null, null, null)]
    [InlineData(Target.TargetType.Mail, "smtp.example.test", "a@example.test", "b@example.test", null)]
    [InlineData(Target.TargetType.Webhook, "https://{secret:host}/in/{file}", "put", null, null)]
    public void Validator_refuses_what_a_target_type_cannot_deliver_with(Target.TargetType type, string? first, string? second, string? third, string? expected)
    {
        // The meaning of first, second and third depends on the type: folder, SMTP host, plugin
        // name or URL; then sender or method; then a single recipient.
        var target = new Target { Name = "t", Type = type };
        switch (type)
        {
            case Target.TargetType.File: target.Directory = first; break;
            // A null third leaves To null, not an empty list.
            case Target.TargetType.Mail: (target.SmtpHost, target.From, target.To) = (first, second, third is null ? null : [third]); break;
            case Target.TargetType.Webhook: (target.Url, target.Method) = (first, second); break;
            case Target.TargetType.Plugin: target.Plugin = first; break;
        }

        // The expected text is a substring of the message, or null for a valid target. "put"
        // passes because the method check ignores case, while GET and a non-http URL are refused.
        var problem = TargetValidator.Validate(target);
        if (expected is null)
            Assert.Null(problem);
        else
            Assert.Contains(expected, problem);
    }
}
