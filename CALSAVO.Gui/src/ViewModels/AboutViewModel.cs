/*
 * Gathers read-only facts for an About screen once, at construction: the license status message,
 * the entry and core assembly versions, runtime and OS strings, the open workspace path and a
 * per-user settings folder. A relay command later creates that folder if it is absent and passes
 * its path to the dialog service.
 */
using System.Reflection;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Core;
using CALSAVO.Gui.Services;
using CALSAVO.Licensing;

namespace CALSAVO.Gui.ViewModels;

public partial class AboutViewModel : ViewModelBase
{
    private readonly IDialogService _dialogService;

    public AboutViewModel(IWorkspaceService workspaceService, IDialogService dialogService, LicenseService license)
    {
        _dialogService = dialogService;
        LicenseText = license.GetStatus().Message;
        // GetEntryAssembly can return null, so the assembly holding this view model is used
        // instead.
        var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        Version = entryAssembly.GetName().Version?.ToString() ?? "unknown";
        CoreVersion = typeof(CalsavoSession).Assembly.GetName().Version?.ToString() ?? "unknown";
        WorkspacePath = workspaceService.CurrentPath ?? "No workspace open";
        // DoNotVerify returns the path even when the folder does not exist yet;
        // OpenSettingsDirectory creates it before opening.
        SettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "CALSAVO");
    }

    public string LicenseText { get; }
    public string ProductName => "CALSAVO - Query Multiple Databases";
    public string Version { get; }
    public string CoreVersion { get; }
    public string DotNetVersion => Environment.Version.ToString();
    public string Platform => Environment.OSVersion.ToString();
    public string WorkspacePath { get; }
    public string SettingsDirectory { get; }

    [RelayCommand]
    private void OpenSettingsDirectory()
    {
        Directory.CreateDirectory(SettingsDirectory);
        _dialogService.Open(SettingsDirectory);
    }
}
