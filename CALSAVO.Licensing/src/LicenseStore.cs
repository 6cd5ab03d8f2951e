/*
 * Persists license state as indented camelCase JSON at one path, with a lock serializing Load and
 * Save on the same store instance. Load tolerates a missing or unreadable file, and Save writes a
 * temporary sibling that is then moved over the target.
 */
using System.Text.Json;

namespace CALSAVO.Licensing;

public sealed class LicenseState
{
    public string? Key { get; set; }
    public string? Token { get; set; }
    public DateTimeOffset? EvaluationStarted { get; set; }
    public int? EvaluationExtraDays { get; set; }
    public DateTimeOffset? LastRefreshAttempt { get; set; }
}

public sealed class LicenseStore
{
    private static readonly JsonSerializerOptions JSON = new(JsonSerializerDefaults.Web) { WriteIndented = true }; private readonly object _gate = new();
    public LicenseStore(string path) => Path = path;
    public string Path { get; }
    public LicenseState Load()
    {
        // A missing file, a JSON null, or an I/O, permission or parse failure each yields a fresh
        // empty state; other exceptions propagate.
        lock (_gate) try
        { return System.IO.File.Exists(Path) ? JsonSerializer.Deserialize<LicenseState>(System.IO.File.ReadAllText(Path), JSON) ?? new() : new(); }
        catch (Exception ex) when (ex is System.IO.IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }
    public void Save(LicenseState state)
    {
        lock (_gate)
        {
            string? directory = System.IO.Path.GetDirectoryName(Path); if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);
            var tmp = Path + ".tmp"; System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(state, JSON));
            // The temp file is limited to owner read and write before the move, so the replaced
            // file carries those permissions.
            if (!OperatingSystem.IsWindows()) System.IO.File.SetUnixFileMode(tmp, System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite);
            System.IO.File.Move(tmp, Path, overwrite: true);
        }
    }
}
