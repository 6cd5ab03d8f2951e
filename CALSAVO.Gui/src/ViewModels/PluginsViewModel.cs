/*
 * View model for the plugins page: it lists plugins from a PluginCatalog, shows the ones that
 * failed to load, and installs or removes plugins through PluginInstaller. Install and remove each
 * take two steps. The first command reads or checks the plugin and opens a confirm dialog, then
 * ConfirmInstall or ConfirmRemove does the work, and CancelDialog closes either dialog. Between
 * the steps, the install source waits in _pendingSource. After each change, Load rebuilds the list
 * and restores the selection by name.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Core.Plugins;
using CALSAVO.Gui.Services;

namespace CALSAVO.Gui.ViewModels
{
    /// <summary>
    /// Install, remove and refresh plugins, and see plugins that can't load.
    /// </summary>
    public partial class PluginsViewModel : ViewModelBase, INavigationAware
    {
        private readonly PluginCatalog _catalog;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Path that AskInstall inspected and that is waiting for the user to confirm; it is null
        /// when no install is pending, and ConfirmInstall and CancelDialog both clear it.
        /// </summary>
        private string? _pendingSource;

        public ObservableCollection<PluginListing> Plugins { get; } = new ObservableCollection<PluginListing>();

        /// <summary>
        /// Setting the selection also raises change notifications for HasSelection and CanRemove,
        /// so anything bound to them updates.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanRemove))]
        private PluginListing? _selectedPlugin;

        /// <summary>
        /// Stays null when the catalog reports no broken plugins; otherwise it holds one line per
        /// broken plugin directory.
        /// </summary>
        [ObservableProperty]
        private string? _brokenPlugins;

        [ObservableProperty]
        private bool _isInstallDialogOpen;

        [ObservableProperty]
        private string _installTitle = string.Empty;

        [ObservableProperty]
        private string _installDetails = string.Empty;

        [ObservableProperty]
        private bool _isRemoveDialogOpen;

        public PluginsViewModel(PluginCatalog catalog, IDialogService dialogService)
        {
            _catalog = catalog;
            _dialogService = dialogService;
            // The list is filled here so the page has content before the first OnNavigatedTo.
            Load();
        }

        public string PluginsFolder => _catalog.Directory;

        public string TrustWarning => "A plugin is a program that runs with your permissions whenever a job uses it. " +
                                      "Install plugins only from sources you trust.";

        public bool HasSelection => SelectedPlugin != null;

        public bool CanRemove => SelectedPlugin?.CanRemove ?? false;

        /// <summary>
        /// Rebuilds the list from the catalog as it is now, without calling Reload; only Refresh
        /// does that.
        /// </summary>
        public void OnNavigatedTo(object? parameter) => Load();

        private void Load()
        {
            // The name is kept before Clear because the list is refilled with new listings, and
            // the selection is matched again by name; if the selected plugin is gone,
            // SelectedPlugin becomes null.
            var selected = SelectedPlugin?.Name;
            Plugins.Clear();
            foreach (var plugin in _catalog.List())
                Plugins.Add(plugin);

            SelectedPlugin = Plugins.FirstOrDefault(p => p.Name == selected);

            var broken = _catalog.Broken;
            // With two broken plugins A and B this gives "Can't be used:\nA: error\nB: error".
            BrokenPlugins = broken.Count == 0
                ? null
                : "Can't be used:\n" + string.Join("\n", broken.Select(b => b.Directory + ": " + b.Error));
        }

        [RelayCommand]
        private void Refresh()
        {
            // Reload runs before Load so the list shows the catalog's refreshed state.
            _catalog.Reload();
            Load();
        }

        [RelayCommand]
        private async Task InstallFromFolderAsync()
        {
            // A null result means nothing was picked, and no dialog opens.
            var folder = await _dialogService.PickFolderAsync("Plugin folder (with a plugin.json)", null);
            if (folder != null)
                AskInstall(folder);
        }

        [RelayCommand]
        private async Task InstallFromZipAsync()
        {
            var file = await _dialogService.PickFileAsync("Plugin .zip file", null,
                new[] { ("Plugin", new[] { "*.zip" }) });
            if (file != null)
                AskInstall(file);
        }

        /// <summary>
        /// Reads the plugin and asks before putting anything on disk.
        /// </summary>
        private void AskInstall(string source)
        {
            // Only the exception types in the filter below are shown in ErrorMessage; any other
            // type passes on to the caller.
            try
            {
                var manifest = PluginInstaller.Inspect(source);
                // A plugin already installed under the same manifest name changes the title, for
                // example "Replace X 1.0 with 1.1?" instead of "Install X 1.1?".
                var existing = _catalog.Find(manifest.Name);

                InstallTitle = existing != null
                    ? $"Replace {manifest.Name} {existing.Manifest.Version} with {manifest.Version}?"
                    : $"Install {manifest.Name} {manifest.Version}?";

                // Output plugins name their output, and others mention the Plugin target type;
                // author and description are added only when they are not null.
                InstallDetails = (manifest.IsOutput ? "Adds output " + manifest.OutputName : "Adds target type Plugin") +
                                 (manifest.Author != null ? ", by " + manifest.Author : string.Empty) +
                                 (manifest.Description != null ? "\n" + manifest.Description : string.Empty);

                // The source is stored only after Inspect succeeds, so an unreadable plugin never
                // opens the dialog.
                _pendingSource = source;
                IsInstallDialogOpen = true;
            }
            catch (Exception e) when (e is InvalidOperationException ||
                                      e is IOException ||
                                      e is UnauthorizedAccessException ||
                                      e is InvalidDataException ||
                                      e is JsonException)
            {
                ErrorMessage = e.Message;
            }
        }

        [RelayCommand]
        private void ConfirmInstall()
        {
            IsInstallDialogOpen = false;
            // The pending source is taken and cleared before installing, so a second confirm finds
            // null and returns.
            var source = _pendingSource;
            _pendingSource = null;
            if (source == null)
                return;

            try
            {
                var installed = new PluginInstaller(_catalog).Install(source);
                Load();
                // The new plugin is selected by its manifest name after the list is rebuilt.
                SelectedPlugin = Plugins.FirstOrDefault(p => p.Name == installed.Manifest.Name);
                StatusMessage = installed.Manifest.IsOutput
                    ? "Plugin " + installed.Manifest.Name + " installed, jobs can now use output " + installed.Manifest.OutputName
                    : "Plugin " + installed.Manifest.Name + " installed, add a target of type Plugin to use it";
            }
            catch (Exception e) when (e is InvalidOperationException ||
                                      e is IOException ||
                                      e is UnauthorizedAccessException ||
                                      e is InvalidDataException ||
                                      e is JsonException)
            {
                ErrorMessage = e.Message;
            }
        }

        [RelayCommand]
        private void Remove()
        {
            if (SelectedPlugin == null)
                return;
            // A plugin whose CanRemove is false gets an error message instead of the confirm
            // dialog.
            if (!SelectedPlugin.CanRemove)
            {
                ErrorMessage = SelectedPlugin.Name + " is an official plugin that comes with CALSAVO, it can't be removed";
                return;
            }

            IsRemoveDialogOpen = true;
        }

        [RelayCommand]
        private void ConfirmRemove()
        {
            IsRemoveDialogOpen = false;
            // The name comes from the selection at confirm time; nothing is stored when the dialog
            // opens.
            var name = SelectedPlugin?.Name;
            if (name == null)
                return;

            // Removal catches only these three exception types, fewer than installation does.
            try
            {
                new PluginInstaller(_catalog).Remove(name);
                Load();
                StatusMessage = "Plugin " + name + " removed";
            }
            catch (Exception e) when (e is InvalidOperationException ||
                                      e is IOException ||
                                      e is UnauthorizedAccessException)
            {
                ErrorMessage = e.Message;
            }
        }

        [RelayCommand]
        private void CancelDialog()
        {
            // Closes whichever dialog is open and drops any pending install source.
            IsInstallDialogOpen = false;
            IsRemoveDialogOpen = false;
            _pendingSource = null;
        }

        [RelayCommand]
        private void OpenFolder()
        {
            // The folder is created first, so Open runs only when TryRun reports that creating it
            // succeeded.
            if (TryRun(() => Directory.CreateDirectory(_catalog.Directory)))
                _dialogService.Open(_catalog.Directory);
        }

        [RelayCommand]
        private void OpenPluginFolder()
        {
            // Does nothing when no plugin is selected.
            var directory = SelectedPlugin?.Directory;
            if (directory != null)
                _dialogService.Open(directory);
        }
    }
}
