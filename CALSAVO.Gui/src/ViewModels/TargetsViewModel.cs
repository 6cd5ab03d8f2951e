using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Plugins;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Targets;
using CALSAVO.Gui.Models;
using static CALSAVO.Core.Models.Configuration.Target;

namespace CALSAVO.Gui.ViewModels;

public partial class TargetsViewModel : ViewModelBase, INavigationAware
{
    private readonly CalsavoSession _calsavoSession;
    private readonly TargetDeliveryService _delivery;
    private readonly PluginCatalog _plugins;

    [ObservableProperty] private ObservableCollection<TargetRow> _targets = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    private TargetRow? _selectedTarget;

    public bool HasSelection => SelectedTarget != null;

    // ---------------------------------------------------- Add/Edit dialog state
    [ObservableProperty] private bool _isAddEditDialogOpen;
    [ObservableProperty] private string _dialogTitle = "Add Target";
    [ObservableProperty] private string _targetName = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFile), nameof(IsMail), nameof(IsWebhook), nameof(IsPlugin))]
    private TargetType _selectedType = TargetType.File;

    public IReadOnlyList<TargetType> TargetTypes { get; } = Enum.GetValues<TargetType>();

    public bool IsFile => SelectedType == TargetType.File;

    public bool IsMail => SelectedType == TargetType.Mail;

    public bool IsWebhook => SelectedType == TargetType.Webhook;

    public bool IsPlugin => SelectedType == TargetType.Plugin;

    // ------------------------------------------- Plugin type
    // Installed target plugins the dialog can offer; the user picks one and its declared
    // settings render as a form below.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasNoTargetPlugins))]
    private ObservableCollection<string> _targetPlugins = new();

    [ObservableProperty] private string? _selectedPlugin;
    [ObservableProperty] private string? _selectedPluginDescription;
    [ObservableProperty] private ObservableCollection<PluginSettingItem> _pluginSettings = new();

    /// <summary>Every value typed so far for the target being edited, keyed by setting name.
    /// Kept across plugin switches because the form shows one plugin at a time.</summary>
    private Dictionary<string, string> _settingValues = new();

    public bool HasNoTargetPlugins => TargetPlugins.Count == 0;

    public string PluginsDirectory => _plugins.Directory;

    // ------------------------------------------------ File type

    [ObservableProperty] private string _directory = string.Empty;

    // ------------------------------------------------ Mail type

    [ObservableProperty] private string _smtpHost = string.Empty;
    [ObservableProperty] private decimal? _smtpPort = DefaultSmtpPort;
    [ObservableProperty] private MailSecurity _security = MailSecurity.Auto;
    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPlainSecrets))]
    private string _password = string.Empty;
    [ObservableProperty] private string _from = string.Empty;
    [ObservableProperty] private string _to = string.Empty;
    [ObservableProperty] private string _cc = string.Empty;
    [ObservableProperty] private string _subject = string.Empty;

    public IReadOnlyList<MailSecurity> SecurityOptions { get; } = Enum.GetValues<MailSecurity>();

    /// <summary>Grayed-out hint showing the built-in default subject the target falls back to
    /// when the override above is left empty.</summary>
    public string SubjectWatermark => "CALSAVO {job}: {rows} rows from {databases} databases";

    // ------------------------------------------------ Webhook type

    [ObservableProperty] private string _url = string.Empty;
    [ObservableProperty] private string _method = "POST";

    public IReadOnlyList<string> Methods { get; } = ["POST", "PUT"];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPlainSecrets))]
    private string _headers = string.Empty;

    [ObservableProperty] private string? _editorError;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(TestTargetCommand))]
    private bool _isTesting;
    [ObservableProperty] private string? _testResult;
    [ObservableProperty] private bool _testSucceeded;

    /// <summary>Header names containing any of these parts are treated as carrying a
    /// credential, so a plain-text value in them raises the secret warning.</summary>
    private static readonly string[] SENSITIVE_HEADER_PARTS = ["auth", "key", "token", "secret"];

    /// <summary>The name the target had when the dialog opened; null when adding a new one.
    /// Kept so renaming a target can update the jobs that reference it by name.</summary>
    private string? _originalName;

    // ---------------------------------------------------- Delete confirmation

    [ObservableProperty] private bool _isDeleteDialogOpen;
    [ObservableProperty] private string? _deleteWarning;

    public bool HasPlainSecrets =>
        IsMail && SecretReference.HasPlainText(Password) ||
        IsWebhook && ParseHeaders(Headers).Any(h =>
            SENSITIVE_HEADER_PARTS.Any(p => h.Key.Contains(p, StringComparison.OrdinalIgnoreCase)) &&
            SecretReference.HasPlainText(h.Value)) ||
        IsPlugin && PluginSettings.Any(s => s.IsSecret && SecretReference.HasPlainText(s.Value));

    public TargetsViewModel(CalsavoSession calsavoSession, TargetDeliveryService delivery, PluginCatalog plugins)
    {
        _calsavoSession = calsavoSession;
        _delivery = delivery;
        _plugins = plugins;
        LoadTargets();
    }

    public void OnNavigatedTo(object? parameter)
    {
        if (Equals(parameter, "add"))
        {
            AddTarget();
        }
    }

    /// <summary>Reloads the list, keeping the selected target selected when it still exists.</summary>
    private void LoadTargets()
    {
        var selectedName = SelectedTarget?.Name;

        TryRun(() => Targets = new ObservableCollection<TargetRow>(
            _calsavoSession.Configuration.GetAllTargets()
                .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
                .Select(t => new TargetRow(t))));

        SelectedTarget = Targets.FirstOrDefault(t => t.Name == selectedName);
    }

    // ------------------------------------------------- Add/Edit dialog

    [RelayCommand]
    private void AddTarget()
    {
        _originalName = null;
        DialogTitle = "Add Target";
        Fill(new Target { Type = TargetType.File });
        OpenEditor();
    }

    [RelayCommand]
    private void EditTarget()
    {
        if (SelectedTarget == null)
        {
            return;
        }

        _originalName = SelectedTarget.Name;
        DialogTitle = $"Edit Target \"{SelectedTarget.Name}\"";
        Fill(SelectedTarget.Target);
        OpenEditor();
    }

    /// <summary>Copies a target definition into the dialog fields.</summary>
    private void Fill(Target target)
    {
        TargetName = target.Name;
        Description = target.Description ?? string.Empty;
        SelectedType = target.Type;

        Directory = target.Directory ?? string.Empty;

        SmtpHost = target.SmtpHost ?? string.Empty;
        SmtpPort = target.SmtpPort ?? DefaultSmtpPort;
        Security = target.Security ?? MailSecurity.Auto;
        UserName = target.UserName ?? string.Empty;
        Password = target.Password ?? string.Empty;
        From = target.From ?? string.Empty;
        To = string.Join(", ", target.To ?? []);
        Cc = string.Join(", ", target.Cc ?? []);
        Subject = target.Subject ?? string.Empty;

        Url = target.Url ?? string.Empty;
        // A missing method falls back to the default POST.
        Method = string.IsNullOrWhiteSpace(target.Method) ? "POST" : target.Method.ToUpperInvariant();
        Headers = string.Join(Environment.NewLine, (target.Headers ?? []).Select(h => $"{h.Key}: {h.Value}"));

        // Refresh the installed-plugin list before selecting the form: the editor may be
        // opened after a new plugin was installed. A configured plugin that is not installed
        // is kept in the list so the target stays selected (and saveable) instead of
        // silently switching to another plugin's form.
        TargetPlugins = new ObservableCollection<string>(_plugins.Targets.Select(p => p.Manifest.Name));
        if (target.Plugin != null && !TargetPlugins.Contains(target.Plugin))
        {
            TargetPlugins.Add(target.Plugin);
        }

        _settingValues = new Dictionary<string, string>(target.Settings ?? new Dictionary<string, string>());
        PluginSettings = [];
        SelectedPlugin = null;
        SelectedPlugin = target.Plugin ?? (target.Type == TargetType.Plugin ? TargetPlugins.FirstOrDefault() : null);
    }

    private void OpenEditor()
    {
        EditorError = null;
        TestResult = null;
        IsAddEditDialogOpen = true;
    }

    /// <summary>Builds a <see cref="Target"/> from the dialog fields, wiring each optional
    /// group only for the type it applies to so a file target does not carry SMTP leftovers.</summary>
    private Target BuildTarget()
    {
        var target = new Target
        {
            Name = TargetName.Trim(),
            Description = TrimToNull(Description),
            Type = SelectedType,
        };

        switch (SelectedType)
        {
            case TargetType.File:
                target.Directory = TrimToNull(Directory);
                break;

            case TargetType.Mail:
                target.SmtpHost = TrimToNull(SmtpHost);
                target.SmtpPort = SmtpPort is not null and not DefaultSmtpPort ? (int)SmtpPort.Value : null;
                target.Security = Security == MailSecurity.Auto ? null : Security;
                target.UserName = TrimToNull(UserName);
                target.Password = TrimToNull(Password);
                target.From = TrimToNull(From);
                target.To = SplitRecipients(To);
                target.Cc = SplitRecipients(Cc);
                target.Subject = TrimToNull(Subject);
                break;

            case TargetType.Webhook:
                target.Url = TrimToNull(Url);
                target.Method = Method == "POST" ? null : Method;
                var headers = ParseHeaders(Headers);
                target.Headers = headers.Count == 0 ? null : headers;
                break;

            case TargetType.Plugin:
                target.Plugin = SelectedPlugin;
                var settings = PluginSettings
                    .Where(s => !string.IsNullOrWhiteSpace(s.Value))
                    .ToDictionary(s => s.Name, s => s.Value.Trim());
                target.Settings = settings.Count == 0 ? null : settings;
                break;
        }

        return target;
    }

    /// <summary>Parses the multi-line "Name: value" field into a dictionary, skipping lines
    /// that don't contain a separator and blank lines; a repeated name, in any case, keeps its first value.</summary>
    private static Dictionary<string, string> ParseHeaders(string text) => text
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Where(line => line.Contains(':'))
        .Select(line => KeyValuePair.Create(line[..line.IndexOf(':')].Trim(), line[(line.IndexOf(':') + 1)..].Trim()))
        .DistinctBy(h => h.Key, StringComparer.OrdinalIgnoreCase)
        .ToDictionary();

    [RelayCommand]
    private void SaveTarget()
    {
        var target = BuildTarget();

        // A plugin declares which settings are mandatory; refuse to save a target that would
        // immediately fail at delivery time.
        EditorError = ConfigurationName.Validate(target.Name, "Target")
            ?? TargetValidator.Validate(target)
            ?? PluginSettings
                .Where(s => IsPlugin && s.IsRequired && string.IsNullOrWhiteSpace(s.Value))
                .Select(s => $"{s.Label.TrimEnd(' ', '*')} is required by plugin {SelectedPlugin}")
                .FirstOrDefault();
        if (EditorError != null)
        {
            return;
        }

        if (IsWebhook && Headers.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Any(line => !line.Contains(':')))
        {
            EditorError = "Write every header as \"Name: value\" on its own line";
            return;
        }

        // Reject a rename onto an existing target; otherwise it would silently overwrite it.
        if (Targets.Any(t => string.Equals(t.Name, target.Name, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(t.Name, _originalName, StringComparison.OrdinalIgnoreCase)))
        {
            EditorError = $"Target \"{target.Name}\" already exists";
            return;
        }

        try
        {
            var updatedJobs = 0;
            var configuration = _calsavoSession.Configuration;
            // Renaming a target removes the old name; any job referencing it would be left
            // pointing at a target that no longer exists, so rewrite those job definitions.
            if (_originalName != null && _originalName != target.Name)
            {
                // Only a target with its own file under "targets" is deleted; a target without
                // one (the built-in output target) stays in place.
                if (File.Exists(Path.Combine(_calsavoSession.Context.WorkingDirectory, "targets", $"{_originalName}.yaml")))
                {
                    configuration.DeleteTarget(_originalName);
                }

                configuration.AddOrUpdateTarget(target);

                foreach (var job in configuration.GetAllJobs()
                    .Where(j => j.Targets?.Contains(_originalName) == true))
                {
                    job.Targets = job.Targets.Select(n => n == _originalName ? target.Name : n).ToList();
                    configuration.AddOrUpdateJob(job);
                    updatedJobs++;
                }
            }
            else
            {
                configuration.AddOrUpdateTarget(target);
            }

            IsAddEditDialogOpen = false;
            LoadTargets();
            SelectedTarget = Targets.FirstOrDefault(t => t.Name == target.Name);
            StatusMessage = _originalName == null
                ? $"Target \"{target.Name}\" added"
                : $"Target \"{target.Name}\" updated" + (updatedJobs > 0 ? $", {updatedJobs} job(s) now reference the new name" : string.Empty);
        }
        catch (Exception e)
        {
            EditorError = e.Message;
        }
    }

    private bool CanTest() => !IsTesting;

    /// <summary>Sends a test file through the target as currently configured (including
    /// unsaved edits), so the destination can be verified without a real job run. The
    /// delivery runs off the UI thread.</summary>
    [RelayCommand(CanExecute = nameof(CanTest))]
    private async Task TestTargetAsync()
    {
        var target = BuildTarget();
        if (string.IsNullOrWhiteSpace(target.Name))
        {
            // The real name is chosen at save time; the test only needs a placeholder name.
            target.Name = "test";
        }

        IsTesting = true;
        TestSucceeded = false;
        TestResult = "Sending test file...";

        try
        {
            var result = await Task.Run(() => _delivery.SendTestAsync(target, _calsavoSession.Context.WorkingDirectory));
            TestSucceeded = result.Succeeded;
            TestResult = result.Succeeded ? $"Test succeeded: {result.Message}" : $"Test failed: {result.Message}";
        }
        finally
        {
            IsTesting = false;
        }
    }

    // ------------------------------------------------- Delete dialog

    [RelayCommand]
    private void DeleteTarget()
    {
        if (SelectedTarget == null)
        {
            return;
        }

        DeleteWarning = null;

        // Confirming a delete would silently break the jobs that reference it, so point at
        // exactly which ones rather than leaving a "job failed" surprise for later.
        TryRun(() =>
        {
            var usedBy = _calsavoSession.Configuration.GetAllJobs()
                .Where(j => j.Targets?.Contains(SelectedTarget.Name) == true)
                .Select(j => j.Name)
                .ToList();

            if (usedBy.Count > 0)
            {
                DeleteWarning = $"Used by jobs: {string.Join(", ", usedBy)}. These jobs will fail to run until they are updated.";
            }
        });

        IsDeleteDialogOpen = true;
    }

    [RelayCommand]
    private void ConfirmDelete()
    {
        if (SelectedTarget == null)
        {
            return;
        }

        var name = SelectedTarget.Name;
        IsDeleteDialogOpen = false;

        if (TryRun(() => _calsavoSession.Configuration.DeleteTarget(name)))
        {
            SelectedTarget = null;
            LoadTargets();
            // The built-in "output" target is still usable: removing an override falls back
            // to the built-in folder rather than leaving no target behind.
            StatusMessage = name == "output"
                ? $"Target \"{name}\" deleted. The built-in output folder target is still available under the same name."
                : $"Target \"{name}\" deleted";
        }
    }

    [RelayCommand]
    private void CancelDialog()
    {
        IsAddEditDialogOpen = false;
        IsDeleteDialogOpen = false;
    }

    [RelayCommand]
    private void Refresh() => LoadTargets();

    /// <summary>Trims the text; blank text becomes null so it is not written to the configuration.</summary>
    internal static string? TrimToNull(string text)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            return text.Trim();
        }

        return null;
    }

    /// <summary>Splits a recipient box's text on commas or semicolons, trimming whitespace
    /// around each address; null when no address is given.</summary>
    internal static List<string>? SplitRecipients(string text)
    {
        var recipients = text.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (recipients.Count != 0)
        {
            return recipients;
        }

        return null;
    }

    /// <summary>Default SMTP port the mail form pre-fills; an untouched field is not written
    /// to the configuration.</summary>
    private const decimal DefaultSmtpPort = Target.DEFAULT_SMTP_PORT;

    // ------------------------------------------- Plugin type
    partial void OnSelectedTypeChanged(TargetType value)
    {
        if (value == TargetType.Plugin && SelectedPlugin == null)
        {
            SelectedPlugin = TargetPlugins.FirstOrDefault();
        }

        // The secret warning depends on the selected type.
        OnPropertyChanged(nameof(HasPlainSecrets));
    }

    partial void OnSelectedPluginChanged(string? value)
    {
        var declared = value == null ? null : _plugins.Find(value)?.Manifest;
        SelectedPluginDescription = declared?.Description;

        var settings = declared?.Settings ?? [];

        // Switching between plugins keeps every value the user already typed for this target.
        foreach (var setting in PluginSettings)
        {
            _settingValues[setting.Name] = setting.Value;
        }

        var items = settings
            .Select(s => new PluginSettingItem(s.Name, s, _settingValues.GetValueOrDefault(s.Name)))
            .ToList();

        // Values the selected plugin does not declare stay visible as undeclared settings
        // rather than being silently dropped.
        items.AddRange(_settingValues
            .Where(v => !string.IsNullOrEmpty(v.Value) && settings.All(s => s.Name != v.Key))
            .Select(v => new PluginSettingItem(v.Key, null, v.Value)));

        foreach (var item in items)
        {
            // A secret typed into one of the plugin's fields updates the warning, matching
            // mail/webhook behavior.
            item.PropertyChanged += (_, _) => OnPropertyChanged(nameof(HasPlainSecrets));
        }

        PluginSettings = new ObservableCollection<PluginSettingItem>(items);

        // The new form may hold plain-text secrets.
        OnPropertyChanged(nameof(HasPlainSecrets));
    }
}
