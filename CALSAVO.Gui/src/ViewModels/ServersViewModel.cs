/*
 * Keeps a sorted copy of the session configuration's database servers and drives three overlays on
 * top of it: the add/edit editor, the delete confirmation, and a browse panel that fills the
 * editor from discovery. LoadServers rebuilds the list after each save, delete or refresh and
 * restores the selection by name. The editor fields (ServerName, ConnectionString, Description,
 * SelectedServerType) are shared by add, edit, discovery and the unsaved connection test.
 * _originalName tells SaveServer whether it is adding, updating or renaming. Secret names in the
 * connection string are tracked as it changes, so missing values can be stored through the
 * resolver's writable store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Secrets;
using CALSAVO.Core.Services.Discovery;
using CALSAVO.Core.Services.DatabaseServices;
using CALSAVO.Core.Workspaces;
using CALSAVO.Gui.Models;
using CALSAVO.Gui.Services;
namespace CALSAVO.Gui.ViewModels
{
    /// <summary>
    /// CRUD over the configuration store's database server entries: selectable
    /// list, add/edit dialog with a database type dropdown, and delete
    /// confirmation. Renaming a server updates the database lists that use it,
    /// so they keep pointing at the server.
    /// </summary>
    public partial class ServersViewModel : ViewModelBase, INavigationAware
    {
        /// <summary>
        /// Services come from the constructor; the session's Configuration is read and written
        /// directly on every load, save and delete.
        /// </summary>
        private readonly CalsavoSession _calsavoSession;
        private readonly DatabaseServiceRouter _router;
        private readonly SecretResolver _secretResolver;
        private readonly IDialogService _dialogService;

        /// <summary>
        /// Replaced with a new instance by each LoadServers rather than edited in place, so the
        /// assignment itself notifies bindings.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DatabaseServer> _servers = new();

        /// <summary>
        /// Edit, delete and test-selected act on this entry, and each change also raises
        /// HasSelection.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelection))]
        private DatabaseServer? _selectedServer;

        /// <summary>
        /// Recomputed only in LoadServers, after the collection is replaced.
        /// </summary>
        [ObservableProperty]
        private bool _isEmpty;

        [ObservableProperty]
        private bool _isAddEditDialogOpen;

        public bool HasSelection => SelectedServer != null;

        // --- Secrets -------------------------------------------------------

        /// <summary>
        /// Where secrets entered here are stored, named for the label in the
        /// dialog. Null when no writable secret store is available.
        /// </summary>
        public string? SecretStoreName => _secretResolver.WritableStore?.DisplayName;

        /// <summary>Whether the dialog can save secrets at all.</summary>
        public bool CanStoreSecrets => _secretResolver.WritableStore != null;

        /// <summary>
        /// One row per secret name found in the connection string, in the order FindNames returns
        /// them.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SecretItem> _referencedSecrets = new();

        [ObservableProperty]
        private bool _hasReferencedSecrets;

        /// <summary>
        /// Whether the connection string holds a password in plain text.
        /// </summary>
        public bool HasPlainPassword => SecretReference.ContainsPlainPassword(ConnectionString);

        /// <summary>Warning text the dialog shows above plain passwords.</summary>
        public string PlainPasswordWarning =>
            "The connection string contains a password in plain text. It is saved in the workspace and ends up in Git if the workspace is committed. Prefer Password={secret:name} with the value stored on this machine (calsavo secret set name), or integrated security.";

        /// <summary>
        /// Runs on every connection string change and when the editor opens. For example, appending
        /// ";Encrypt=true" after "Password={secret:prod}" keeps the single row and its typed value,
        /// while changing the name to "{secret:test}" rebuilds the rows and drops anything typed.
        /// </summary>
        private void RefreshReferencedSecrets()
        {
            var names = SecretReference.FindNames(ConnectionString);

            // Leave the list, and any values typed into it, alone while the
            // referenced names are unchanged.
            if (names.SequenceEqual(ReferencedSecrets.Select(s => s.Name)))
            {
                return;
            }

            // Each new row takes its Source from the resolver's current status, so the dialog can
            // show where a value now comes from before anything is saved.
            ReferencedSecrets = new ObservableCollection<SecretItem>(
                names.Select(name => new SecretItem(name)
                {
                    Source = _secretResolver.GetStatus(name).Source
                }));
            // The dialog uses this flag to decide whether to show the secrets section at all.
            HasReferencedSecrets = ReferencedSecrets.Count > 0;
        }

        /// <summary>
        /// Does nothing without a row, a writable store or a typed value.
        /// </summary>
        [RelayCommand]
        private void SaveSecret(SecretItem? item)
        {
            var store = _secretResolver.WritableStore;
            if (item == null || store == null || string.IsNullOrEmpty(item.NewValue))
            {
                return;
            }

            try
            {
                // On success the typed value is cleared and Source is read again, so the row shows
                // the stored value's location. A store exception becomes the editor error and is
                // not thrown on.
                store.Set(item.Name, item.NewValue);
                item.NewValue = string.Empty;
                item.Source = _secretResolver.GetStatus(item.Name).Source;
            }
            catch (Exception ex)
            {
                EditorError = ex.Message;
            }
        }

        /// <summary>
        /// Generated hook that runs whenever ConnectionString is assigned, including from
        /// AddServer, EditServer and UseDiscoveredServer, so the warning and secret rows follow
        /// every change.
        /// </summary>
        partial void OnConnectionStringChanged(string value)
        {
            OnPropertyChanged(nameof(HasPlainPassword));
            RefreshReferencedSecrets();
        }

        /// <summary>
        /// All enum values in declaration order; the first is the default for a new server.
        /// </summary>
        public IReadOnlyList<DatabaseServer.DatabaseServerType> ServerTypes { get; } =
            Enum.GetValues<DatabaseServer.DatabaseServerType>();

        /// <summary>
        /// Changing the type re-evaluates the description, the watermark and the support flag
        /// together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ServerTypeDescription), nameof(ConnectionStringWatermark), nameof(IsServerTypeSupported))]
        private DatabaseServer.DatabaseServerType _selectedServerType;

        /// <summary>
        /// What the selected server type means in plain words, shown on the dialog.
        /// </summary>
        public string ServerTypeDescription => ServerTypeInfo.Describe(SelectedServerType);

        /// <summary>
        /// The connection string format for the selected type, used as the watermark.
        /// </summary>
        public string ConnectionStringWatermark => ServerTypeInfo.ConnectionStringExample(SelectedServerType);

        /// <summary>
        /// Whether this server type is a supported database source.
        /// </summary>
        public bool IsServerTypeSupported => _router.IsSupported(SelectedServerType);

        // --- Add/edit dialog state -----------------------------------------

        [ObservableProperty]
        private string? _editorError;

        /// <summary>
        /// Both test commands share TestAsync, so either one running disables both.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(TestConnectionCommand), nameof(TestSelectedServerCommand))]
        private bool _isTesting;

        [ObservableProperty]
        private string? _testResult;

        [ObservableProperty]
        private bool _testSucceeded;

        [ObservableProperty]
        private string _dialogTitle = "Add Server";

        [ObservableProperty]
        private string _serverName = string.Empty;

        [ObservableProperty]
        private string _connectionString = string.Empty;

        [ObservableProperty]
        private string _description = string.Empty;

        // The name of the server being edited, or null when adding; used to
        // detect a rename.
        private string? _originalName;

        // --- Delete dialog state -------------------------------------------

        [ObservableProperty]
        private bool _isDeleteDialogOpen;

        [ObservableProperty]
        private string? _deleteWarning;

        /// <summary>
        /// Sets the default type and loads servers at once, so the list is filled before any
        /// navigation.
        /// </summary>
        public ServersViewModel(
            CalsavoSession calsavoSession,
            DatabaseServiceRouter router,
            SecretResolver secretResolver,
            IDialogService dialogService)
        {
            _calsavoSession = calsavoSession;
            _router = router;
            _secretResolver = secretResolver;
            _dialogService = dialogService;
            SelectedServerType = ServerTypes.FirstOrDefault();
            LoadServers();
        }

        // A navigation parameter of "add" opens the add dialog straight away;
        // a plain navigation passes no parameter and just shows the list.
        public void OnNavigatedTo(object? parameter)
        {
            // Equals(object, object) means a null or non-string parameter simply does not match.
            if (Equals(parameter, "add"))
            {
                AddServer();
            }
        }

        // --- Actions -------------------------------------------------------

        [RelayCommand]
        private void AddServer()
        {
            // A null _originalName marks add mode; SaveServer relies on it for the duplicate check
            // and the status text.
            _originalName = null;
            DialogTitle = "Add Server";
            ServerName = string.Empty;
            ConnectionString = string.Empty;
            Description = string.Empty;
            SelectedServerType = ServerTypes.FirstOrDefault();
            OpenEditor();
        }

        [RelayCommand]
        private void EditServer()
        {
            if (SelectedServer == null)
            {
                return;
            }

            // The name before any edits is kept so SaveServer can tell a rename. Null fields
            // become empty strings so the later Trim calls are safe.
            _originalName = SelectedServer.Name;
            DialogTitle = $"Edit Server \"{SelectedServer.Name}\"";
            ServerName = SelectedServer.Name ?? string.Empty;
            ConnectionString = SelectedServer.ConnectionString ?? string.Empty;
            Description = SelectedServer.Description ?? string.Empty;
            SelectedServerType = SelectedServer.ServerType;
            OpenEditor();
        }

        /// <summary>
        /// Clears results left from the previous opening. ReferencedSecrets is emptied first so
        /// that RefreshReferencedSecrets compares against nothing and rebuilds rows for the loaded
        /// connection string.
        /// </summary>
        private void OpenEditor()
        {
            EditorError = null;
            TestResult = null;
            CredentialsHint = null;
            DiscoveredServers = new ObservableCollection<DiscoveredServer>();
            BrowseStatus = null;
            ReferencedSecrets = new ObservableCollection<SecretItem>();
            RefreshReferencedSecrets();
            IsAddEditDialogOpen = true;
        }

        [RelayCommand]
        private void SaveServer()
        {
            EditorError = null;
            // Checks run in order: name rules, then a non-blank connection string, then
            // uniqueness. The first failure is shown, and nothing is written.
            var name = ServerName.Trim();

            EditorError = ConfigurationName.Validate(name, "Server");
            if (EditorError != null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                EditorError = "Connection string is required";
                return;
            }

            // Ordinal comparison, so a case-only change such as "Prod" to "prod" counts as a
            // rename and moves the lists too.
            var isRename = _originalName != null && _originalName != name;
            // Case-insensitive, but the entry matching the original name is skipped. Editing
            // "prod" and keeping or recasing its name passes, while saving "PROD" when another
            // "prod" exists fails. In add mode every match counts.
            if (Servers.Any(s =>
                    string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(s.Name, _originalName, StringComparison.OrdinalIgnoreCase)))
            {
                EditorError = $"Server \"{name}\" already exists";
                return;
            }

            // The stored entry is replaced wholesale by one built from the trimmed editor fields.
            var server = new DatabaseServer
            {
                Name = name,
                ServerType = SelectedServerType,
                ConnectionString = ConnectionString.Trim(),
                Description = Description.Trim()
            };

            try
            {
                var config = _calsavoSession.Configuration;
                var repointedLists = 0;
                if (isRename)
                {
                    // AddOrUpdateDatabaseServer only overwrites by name, so a rename must
                    // remove the old entry first.
                    config.DeleteDatabaseServer(_originalName!);
                    // The server is written again under the new name before the lists are moved
                    // onto it.
                    config.AddOrUpdateDatabaseServer(server);

                    // Only lists whose Server equals the old name exactly are moved, each saved on
                    // its own. For example, two such lists give "Server "new" updated, 2 database
                    // list(s) now reference the new name".
                    foreach (var list in config.GetAllDatabaseLists()
                                .Where(l => l.Server == _originalName))
                    {
                        list.Server = name;
                        config.AddOrUpdateDatabaseList(list);
                        repointedLists++;
                    }
                }
                else
                {
                    config.AddOrUpdateDatabaseServer(server);
                }

                // The dialog closes only after every write succeeds; an exception leaves it open
                // with the message. The reload then selects the saved entry under its new name.
                IsAddEditDialogOpen = false;
                LoadServers();
                SelectedServer = Servers.FirstOrDefault(s => s.Name == name);
                // Add or update is chosen by _originalName, not isRename, so a plain edit also
                // reports "updated".
                StatusMessage = _originalName == null
                    ? $"Server \"{name}\" added"
                    : $"Server \"{name}\" updated" +
                      (repointedLists > 0
                          ? $", {repointedLists} database list(s) now reference the new name"
                          : string.Empty);
            }
            catch (Exception ex)
            {
                EditorError = ex.Message;
            }
        }

        /// <summary>
        /// Only opens the confirmation. It collects the lists that name the selected server, with
        /// an exact match, into a warning.
        /// </summary>
        [RelayCommand]
        private void DeleteServer()
        {
            if (SelectedServer == null)
            {
                return;
            }

            DeleteWarning = null;
            // The warning is reset first so an earlier server's warning is never shown for this
            // one.
            TryRun(() =>
            {
                var used = _calsavoSession.Configuration.GetAllDatabaseLists()
                    .Where(l => l.Server == SelectedServer.Name)
                    .Select(l => l.Name)
                    .ToList();

                if (used.Count > 0)
                {
                    DeleteWarning = "Used by database lists: " + string.Join(", ", used) +
                                    ". Jobs using these lists will fail until the lists are updated.";
                }
            });

            IsDeleteDialogOpen = true;
        }

        /// <summary>
        /// Captures the name before closing the dialog. Lists that point at the server are left as
        /// they are, which is the state the warning describes.
        /// </summary>
        [RelayCommand]
        private void ConfirmDelete()
        {
            if (SelectedServer == null)
            {
                return;
            }

            var name = SelectedServer.Name!;
            IsDeleteDialogOpen = false;
            // Selection, reload and status change only when TryRun reports success.
            if (TryRun(() => _calsavoSession.Configuration.DeleteDatabaseServer(name)))
            {
                SelectedServer = null;
                LoadServers();
                StatusMessage = $"Server \"{name}\" deleted";
            }
        }

        /// <summary>
        /// Closes browse first so a running search is cancelled along with the dialogs.
        /// </summary>
        [RelayCommand]
        private void CancelDialog()
        {
            CloseBrowse();
            IsAddEditDialogOpen = false;
            IsDeleteDialogOpen = false;
        }

        // --- Discovery -----------------------------------------------------

        [ObservableProperty]
        private bool _isBrowseOpen;

        /// <summary>
        /// Enables the use command only while a result is chosen.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(UseDiscoveredServerCommand))]
        private DiscoveredServer? _selectedDiscoveredServer;

        /// <summary>
        /// Blocks a second search or folder browse while one runs.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SearchNetworkCommand), nameof(BrowseFolderCommand))]
        private bool _isBrowsing;

        [ObservableProperty]
        private bool _scanLocalSubnet;

        [ObservableProperty]
        private string? _browseStatus;

        [ObservableProperty]
        private ObservableCollection<DiscoveredServer> _discoveredServers = new();

        [ObservableProperty]
        private string? _credentialsHint;

        /// <summary>
        /// Source for the newest network search. Each new search and CloseBrowse cancel it, and a
        /// finishing search compares against it to know whether it is still the newest.
        /// </summary>
        private CancellationTokenSource? _browseCancellation;

        /// <summary>
        /// Opens the browse panel and runs a local search once, when there is nothing
        /// to show yet. After that the panel keeps its results and waits for a choice.
        /// </summary>
        [RelayCommand]
        private async Task BrowseServersAsync()
        {
            // Reopening the panel with results already listed, or while a search runs, only shows
            // it again.
            IsBrowseOpen = true;
            if (DiscoveredServers.Count == 0 && !IsBrowsing)
            {
                await SearchNetworkAsync();
            }
        }

        private bool CanBrowse() => !IsBrowsing;

        [RelayCommand(CanExecute = nameof(CanBrowse))]
        private async Task SearchNetworkAsync()
        {
            // The previous run is cancelled before this run's source is stored. The local copy
            // lets the finally block recognise this run later.
            _browseCancellation?.Cancel();
            var cancellation = _browseCancellation = new CancellationTokenSource();

            DiscoveredServers = new ObservableCollection<DiscoveredServer>();
            IsBrowsing = true;
            BrowseStatus = ScanLocalSubnet
                ? "Searching this computer and the local network..."
                : "Searching this computer...";

            var options = new ServerDiscoveryOptions { ScanLocalSubnet = ScanLocalSubnet };
            // Captures this run's collection, so late results from a cancelled run land in a list
            // that is no longer shown.
            var found = DiscoveredServers;
            try
            {
                // Discovery is enumerated on the thread pool; each result is posted to the UI
                // thread because the bound collection must change there.
                await Task.Run(async () =>
                {
                    await foreach (var server in new ServerDiscovery().DiscoverAsync(options, cancellation.Token))
                    {
                        Dispatcher.UIThread.Post(() => found.Add(server));
                    }
                }, cancellation.Token);

                // Let the dispatcher post queued adds land before counting, so the
                // message matches what is actually listed.
                await Dispatcher.UIThread.InvokeAsync(() => { });

                // For example, three posted results give "3 server(s) found..."; none gives the
                // firewall hint.
                BrowseStatus = found.Count == 0
                    ? "No servers found. Servers behind a firewall, or on other ports, can still be entered by hand."
                    : $"{found.Count} server(s) found. Choose one to fill in the server type and connection string.";
            }
            catch (OperationCanceledException)
            {
                // A cancelled search clears the status instead of reporting a failure.
                BrowseStatus = null;
            }
            catch (Exception ex)
            {
                BrowseStatus = "Search failed: " + ex.Message;
            }
            finally
            {
                // Only the newest run clears IsBrowsing, so a cancelled run that ends after a
                // newer one started does not re-enable the buttons mid-search.
                if (_browseCancellation == cancellation)
                {
                    IsBrowsing = false;
                }
            }
        }

        /// <summary>
        /// Lists the database files under a chosen folder, so file-based databases
        /// do not have to be entered one by one.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanBrowse))]
        private async Task BrowseFolderAsync()
        {
            // A null folder means the picker was dismissed, and nothing changes.
            var folder = await _dialogService.PickFolderAsync("Folder with SQLite or .mdf database files");
            if (folder == null)
            {
                return;
            }

            IsBrowsing = true;
            BrowseStatus = "Looking for database files in " + folder + "...";
            try
            {
                // File scanning runs off the UI thread and is not tied to the browse cancellation.
                // Its results replace the list in one step.
                var files = await Task.Run(() => ServerDiscovery.FindFiles(folder));
                DiscoveredServers = new ObservableCollection<DiscoveredServer>(files);
                BrowseStatus = files.Count == 0
                    ? "No SQLite or .mdf database files in " + folder
                    : "Database files in " + folder + ". Choose the folder to query all of them, or a single file.";
            }
            catch (Exception ex)
            {
                BrowseStatus = "Search failed: " + ex.Message;
            }
            finally
            {
                IsBrowsing = false;
            }
        }

        /// <summary>
        /// Matches the command's CanExecute, which SelectedDiscoveredServer refreshes.
        /// </summary>
        private bool CanUseDiscoveredServer() => SelectedDiscoveredServer != null;

        /// <summary>
        /// Copies a discovered server into the editor so the kind of server and the
        /// connection string are right; the person fills in the rest and saves.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanUseDiscoveredServer))]
        private void UseDiscoveredServer()
        {
            // Copied locally because later assignments can trigger bindings that change the
            // selection.
            var discovered = SelectedDiscoveredServer;
            if (discovered == null)
            {
                return;
            }

            // Type and connection string are always overwritten; name and description are filled
            // only when blank, so text already typed stays.
            SelectedServerType = discovered.ServerType;
            ConnectionString = discovered.ConnectionString;
            if (string.IsNullOrWhiteSpace(ServerName))
            {
                // Suffixed against the saved list, for example "localhost" becomes "localhost-2"
                // when "localhost" exists.
                ServerName = UniqueName(discovered.SuggestedName);
            }
            if (string.IsNullOrWhiteSpace(Description))
            {
                Description = discovered.Version == null
                    ? "Found by " + discovered.Source
                    : discovered.Version + ", found by " + discovered.Source;
            }

            TestResult = null;
            // A connection string that references secrets needs a user name check and a stored
            // password before it can work, so the hint says so.
            CredentialsHint = SecretReference.FindNames(ConnectionString).Any()
                ? "Check the user name, save the password as a secret below, then test the connection."
                : null;
            CloseBrowse();
        }

        /// <summary>
        /// Adds a number to a name until it is not already in use.
        /// </summary>
        private string UniqueName(string name)
        {
            // Suffixes start at 2 and count up, using the same case-insensitive match as
            // SaveServer. With "db" and "DB-2" taken, the result is "db-3". Unsaved editor names
            // are not considered.
            var candidate = name;
            var suffix = 2;
            while (Servers.Any(s => string.Equals(s.Name, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                candidate = $"{name}-{suffix}";
                suffix++;
            }

            return candidate;
        }

        [RelayCommand]
        private void CloseBrowse()
        {
            // IsBrowsing is cleared at once so the buttons re-enable without waiting for the
            // cancelled run to end.
            _browseCancellation?.Cancel();
            IsBrowsing = false;
            IsBrowseOpen = false;
        }

        [RelayCommand]
        private void Refresh()
        {
            // Reloads from the configuration, keeping the current selection by name.
            LoadServers();
        }

        // --- Test connection -----------------------------------------------

        private bool CanTest() => !IsTesting;

        /// <summary>
        /// Tests the in-flight (possibly unsaved) connection string without
        /// persisting anything.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanTest))]
        private async Task TestConnectionAsync()
        {
            // A blank name becomes "(new server)"; the description plays no part in a test.
            var server = new DatabaseServer
            {
                Name = string.IsNullOrWhiteSpace(ServerName) ? "(new server)" : ServerName.Trim(),
                ServerType = SelectedServerType,
                ConnectionString = ConnectionString.Trim()
            };

            // Resets the flag so the "Connecting..." text is not styled as a success left over
            // from a previous test.
            TestSucceeded = false;
            TestResult = "Connecting...";
            (TestSucceeded, TestResult) = await TestAsync(server);
        }

        /// <summary>
        /// Tests the saved copy of the selected server from the list.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanTest))]
        private async Task TestSelectedServerAsync()
        {
            // Success goes to StatusMessage and failure to ErrorMessage, outside the dialog.
            if (SelectedServer == null)
            {
                return;
            }

            // The name is read from SelectedServer again after the await, so it reflects whatever
            // is selected then.
            StatusMessage = $"Connecting to \"{SelectedServer?.Name}\"...";
            var (succeeded, message) = await TestAsync(SelectedServer!);
            if (succeeded)
            {
                StatusMessage = $"{SelectedServer?.Name}: {message}";
            }
            else
            {
                ErrorMessage = $"{SelectedServer?.Name}: {message}";
            }
        }

        /// <summary>
        /// Sets IsTesting around one ConnectionChecks call. The finally resets it even when the
        /// check throws, and the exception then reaches the calling command.
        /// </summary>
        private async Task<(bool Succeeded, string Message)> TestAsync(DatabaseServer server)
        {
            IsTesting = true;
            try
            {
                // A new ConnectionChecks is built per test over the shared router.
                var result = await new ConnectionChecks(_router).TestServerAsync(server);
                return (result.Succeeded, result.Message);
            }
            finally
            {
                IsTesting = false;
            }
        }

        /// <summary>
        /// The selected name is kept before the collection is replaced, then the new entry with
        /// that exact name is selected. If the name is gone after a delete, the selection becomes
        /// null.
        /// </summary>
        private void LoadServers()
        {
            var selectedName = SelectedServer?.Name;
            // Sorted case-insensitively by name, the same comparison the duplicate check uses.
            TryRun(() => Servers = new ObservableCollection<DatabaseServer>(
                _calsavoSession.Configuration.GetAllDatabaseServers()
                    .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)));

            IsEmpty = Servers.Count == 0;

            // Keep the selection after a refresh.
            SelectedServer = Servers.FirstOrDefault(s => s.Name == selectedName);
        }
    }
}
