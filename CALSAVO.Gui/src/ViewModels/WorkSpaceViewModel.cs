/*
 * View model for the workspace overview page. It reads the open workspace from the workspace
 * service and counts servers, lists and jobs from the session configuration, plus .sql files under
 * the queries folder. It then exposes a flag for whether each kind exists. Commands re-run that
 * load, send a NavigateMessage for another page through the messenger, or open workspace folders
 * through the dialog service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CALSAVO.Core;
using CALSAVO.Gui.Messages;
using CALSAVO.Gui.Services;

namespace CALSAVO.Gui.ViewModels
{
    public partial class WorkSpaceViewModel : ViewModelBase
    {
        private readonly CalsavoSession _calsavoSession;
        private readonly IWorkspaceService _workspaceService;
        private readonly IDialogService _dialogService;
        private readonly IMessenger _messenger;

        public WorkspaceInitViewModel Init { get; }

        [ObservableProperty]
        private bool _hasWorkspace;

        [ObservableProperty]
        private string _workspacePath = string.Empty;

        [ObservableProperty]
        private int _serverCount;

        [ObservableProperty]
        private int _listCount;

        [ObservableProperty]
        private int _jobCount;

        [ObservableProperty]
        private int _queryFileCount;

        [ObservableProperty]
        private bool _hasServers;

        [ObservableProperty]
        private bool _hasLists;

        [ObservableProperty]
        private bool _hasJobs;

        [ObservableProperty]
        private bool _hasQueryFiles;

        public WorkSpaceViewModel(CalsavoSession calsavoSession, IWorkspaceService workspaceService, IDialogService dialogService, IMessenger messenger, WorkspaceInitViewModel init)
        {
            _calsavoSession = calsavoSession;
            _workspaceService = workspaceService;
            _dialogService = dialogService;
            _messenger = messenger;
            Init = init;

            // Loading in the constructor fills the properties before any binding reads them;
            // Refresh repeats the same load later.
            Load();
        }

        private void Load()
        {
            HasWorkspace = _workspaceService.IsOpen;
            WorkspacePath = _workspaceService.CurrentPath ?? string.Empty;

            // With no workspace open the method stops here, so the counts and Has flags keep
            // whatever values they had before.
            if (!HasWorkspace)
                return;

            TryRun(() =>
            {
                ServerCount = _calsavoSession.Configuration.GetAllDatabaseServers().Length;
                ListCount = _calsavoSession.Configuration.GetAllDatabaseLists().Length;
                JobCount = _calsavoSession.Configuration.GetAllJobs().Length;

                // The queries folder is searched recursively, and a workspace without one counts 0
                // instead of throwing.
                var queryDir = Path.Combine(WorkspacePath, "queries");
                QueryFileCount = Directory.Exists(queryDir)
                    ? Directory.EnumerateFiles(queryDir, "*.sql", SearchOption.AllDirectories).Count()
                    : 0;
            });

            // Flags are derived from the counts after the block: for example, ServerCount 3 gives
            // HasServers true, and 0 gives false.
            HasServers = ServerCount > 0;
            HasLists = ListCount > 0;
            HasJobs = JobCount > 0;
            HasQueryFiles = QueryFileCount > 0;
        }

        [RelayCommand]
        private void Refresh() => Load();

        [RelayCommand]
        private void GoToServers() => Navigate(typeof(ServersViewModel));

        [RelayCommand]
        private void GoToLists() => Navigate(typeof(DatabaseListsViewModel));

        [RelayCommand]
        private void GoToJobs() => Navigate(typeof(JobsViewModel));

        /// <summary>
        /// The "add" parameter travels with the navigation message, while GoToServers targets the
        /// same page without it.
        /// </summary>
        [RelayCommand]
        private void AddServer() => Navigate(typeof(ServersViewModel), "add");

        [RelayCommand]
        private void AddList() => Navigate(typeof(DatabaseListsViewModel), "add");

        [RelayCommand]
        private void AddJob() => Navigate(typeof(JobsViewModel), "add");

        [RelayCommand]
        private void RunJob() => Navigate(typeof(RunJobViewModel));

        [RelayCommand]
        private void OpenWorkspaceFolder()
        {
            if (HasWorkspace)
                _dialogService.Open(WorkspacePath);
        }

        [RelayCommand]
        private void OpenQueriesFolder()
        {
            if (!HasWorkspace)
                return;

            var path = Path.Combine(WorkspacePath, "queries");
            // CreateDirectory does nothing when the folder exists and creates it otherwise, so the
            // shell is handed an existing folder.
            Directory.CreateDirectory(path);
            _dialogService.Open(path);
        }

        [RelayCommand]
        private void OpenOutputFolder()
        {
            if (!HasWorkspace)
                return;

            var path = Path.Combine(WorkspacePath, "output");
            Directory.CreateDirectory(path);
            _dialogService.Open(path);
        }

        /// <summary>
        /// Close is not followed by Load here, so HasWorkspace and the counts are not updated by
        /// this command.
        /// </summary>
        [RelayCommand]
        private void CloseWorkspace() => _workspaceService.Close();

        private void Navigate(Type pageType, object? parameter = null)
        {
            // The page type and optional parameter go out as one message, and whatever receives
            // NavigateMessage performs the page switch.
            _messenger.Send(new NavigateMessage(pageType, parameter));
        }
    }
}
