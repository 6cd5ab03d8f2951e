/*
 * Drives the application shell: a fixed navigation list, the page shown for the selected entry,
 * and workspace and license status for the UI. Messenger messages trigger navigation, workspace
 * refresh and license refresh. Navigate stores an optional parameter and then selects the matching
 * entry. The selection change handler calls ShowPage, which resolves the page view model from the
 * Ioc container, passes it that parameter and makes it current. Entries that need a workspace are
 * disabled while none is open.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CALSAVO.Gui.Messages;
using CALSAVO.Gui.Models;
using CALSAVO.Gui.Services;
using CALSAVO.Licensing;

namespace CALSAVO.Gui.ViewModels;

public partial class MainViewModel : ViewModelBase
{
	private readonly IWorkspaceService _workspaceService;
	private readonly IDialogService _dialogService;
	private readonly LicenseService _license;
	private readonly IMessenger _messenger;
	/// <summary>
	/// Parameter carried from Navigate to the next ShowPage call. ShowPage clears it, so a later
	/// plain selection by the user passes null.
	/// </summary>
	private object? _pendingParameter;

	[ObservableProperty] private bool _isPaneOpen = true;
	[ObservableProperty] private ViewModelBase? _currentPage;
	[ObservableProperty] private NavigationItem? _selectedListItem;
	[ObservableProperty] private bool _hasWorkspace;
	[ObservableProperty] private string? _workspacePath;
	[ObservableProperty] private string? _workspaceName;
	[ObservableProperty] private string _licenseSummary = string.Empty;
	[ObservableProperty] private bool _licenseNeedsAttention;
	[ObservableProperty] private bool _licenseBlocksJobs;

	public MainViewModel(
		IMessenger messenger,
		IWorkspaceService workspaceService,
		IDialogService dialogService,
		LicenseService license)
	{
		_workspaceService = workspaceService;
		_dialogService = dialogService;
		_license = license;
		_messenger = messenger;
		// Navigate picks the first entry whose ModelType matches, so a duplicate type could only
		// be reached by selecting it. Home, Plugins, License, Help and About pass
		// requiresWorkspace: false and so stay enabled without a workspace.
		Items = new ObservableCollection<NavigationItem>
		{
			new(typeof(WorkSpaceViewModel), "HomeRegular", "Home", requiresWorkspace: false),
			new(typeof(ServersViewModel), "ServerRegular", "Servers"),
			new(typeof(DatabaseListsViewModel), "ListRegular", "Database Lists"),
			new(typeof(JobsViewModel), "TaskListSquareLtrRegular", "Jobs"),
			new(typeof(TargetsViewModel), "SendRegular", "Targets"),
			new(typeof(RunJobViewModel), "PlayCircleRegular", "Run Job"),
			new(typeof(PluginsViewModel), "PuzzlePieceRegular", "Plugins", requiresWorkspace: false),
			new(typeof(LicenseViewModel), "KeyRegular", "License", requiresWorkspace: false),
			new(typeof(HelpViewModel), "QuestionCircleRegular", "Help", requiresWorkspace: false),
			new(typeof(AboutViewModel), "InfoRegular", "About", requiresWorkspace: false),
		};

		messenger.Register<MainViewModel, WorkspaceChangedMessage>(this,
			(r, _) => r.OnWorkspaceChanged());
		messenger.Register<MainViewModel, NavigateMessage>(this,
			(r, m) => r.Navigate(m.PageType, m.Parameter));
		messenger.Register<MainViewModel, LicenseChangedMessage>(this,
			(r, _) => r.UpdateLicenseSummary());

		// Workspace state is computed before Home is selected so the IsEnabled flags are already
		// set. Items[0] is Home, which needs no workspace.
		UpdateLicenseSummary();
		UpdateWorkspaceState();
		SelectedListItem = Items[0];
	}

	public ObservableCollection<NavigationItem> Items { get; }

	public void UpdateLicenseSummary()
	{
		var status = _license.GetStatus();
		// Flags attention for every state except Licensed and DevelopmentBuild, including
		// Evaluation.
		LicenseNeedsAttention = status.State is not (LicenseStateKind.Licensed or LicenseStateKind.DevelopmentBuild);
		LicenseBlocksJobs = !status.CanRun;
		// Licensed, DevelopmentBuild and any unlisted state give an empty summary.
		LicenseSummary = status.State switch
		{
			LicenseStateKind.Evaluation => $"Evaluation: {status.EvaluationDaysLeft} day(s) left",
			LicenseStateKind.EvaluationExpired => "Evaluation ended, activate a license",
			LicenseStateKind.GracePeriod => "License check overdue",
			LicenseStateKind.Expired => "License check expired",
			LicenseStateKind.UpdatesEnded => "Updates ended for this version",
			_ => string.Empty,
		};
	}

	[RelayCommand]
	private void OpenLicense() => Navigate(typeof(LicenseViewModel));

	partial void OnSelectedListItemChanged(NavigationItem? value)
	{
		if (value == null)
			return;
		ShowPage(value);
	}

	private void ShowPage(NavigationItem item)
	{
		var parameter = _pendingParameter;
		_pendingParameter = null;
		// If the type is not resolvable from the container or is not a ViewModelBase, the current
		// page stays as it is, and the pending parameter is already cleared.
		if (Ioc.Default.GetService(item.ModelType) is not ViewModelBase page)
			return;
		(page as INavigationAware)?.OnNavigatedTo(parameter);
		CurrentPage = page;
	}

	private void Navigate(Type pageType, object? parameter = null)
	{
		var item = Items.FirstOrDefault(i => i.ModelType == pageType);
		// Unknown page types, and entries disabled for lack of a workspace, are ignored and the
		// parameter is dropped.
		if (item is not { IsEnabled: true })
			return;
		_pendingParameter = parameter;
		// Setting the property to the same entry raises no change, so the page is shown directly
		// to deliver the new parameter.
		if (SelectedListItem == item)
			ShowPage(item);
		else
			SelectedListItem = item;
	}

	private void OnWorkspaceChanged()
	{
		UpdateWorkspaceState();
		// Returns to Home after any workspace change, and Home stays enabled whether or not a
		// workspace is open.
		Navigate(typeof(WorkSpaceViewModel));
	}

	private void UpdateWorkspaceState()
	{
		HasWorkspace = _workspaceService.IsOpen;
		WorkspacePath = _workspaceService.CurrentPath;
		// Trailing separators are trimmed so that a path like C:\Data\Proj\ yields Proj rather
		// than an empty name.
		WorkspaceName = WorkspacePath == null
			? null
			: Path.GetFileName(WorkspacePath.TrimEnd('\\', '/'));
		// The displayed page is not switched here; only the enabled flags of the entries change.
		foreach (var item in Items)
			item.IsEnabled = HasWorkspace || !item.RequiresWorkspace;
	}

	[RelayCommand]
	private void TriggerPane() => IsPaneOpen = !IsPaneOpen;

	[RelayCommand]
	private void CloseWorkspace() => _workspaceService.Close();

	[RelayCommand]
	private void OpenWorkspaceFolder()
	{
		if (WorkspacePath != null)
			_dialogService.Open(WorkspacePath);
	}
}
