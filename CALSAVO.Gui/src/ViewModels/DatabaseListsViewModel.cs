/*
 * View model for a screen that lists, adds, edits, renames, previews and deletes database lists
 * held in the session configuration. The constructor loads the server names and the lists. The add
 * and edit commands fill the dialog properties and set _originalName, and Save and Preview read
 * them back, so one of those commands must open the dialog first. Save validates the fields,
 * checks that the server exists and the name is unique, then writes through the configuration
 * store and rewrites job references when a list is renamed. Delete builds a warning naming the
 * jobs that reference the list, and ConfirmDelete removes it.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Core;
using CALSAVO.Core.Models.Configuration;
using CALSAVO.Core.Services.DatabaseServices;
using CALSAVO.Core.Workspaces;

namespace CALSAVO.Gui.ViewModels;

public partial class DatabaseListsViewModel : ViewModelBase, INavigationAware
{
    private readonly CalsavoSession _calsavoSession;
    /// <summary>
    /// Used only to build ConnectionChecks for previews.
    /// </summary>
    private readonly DatabaseServiceRouter _router;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    private DatabaseList? _selectedDatabaseList;

    [ObservableProperty]
    private ObservableCollection<DatabaseList> _databaseLists = new();

    /// <summary>
    /// Recomputed only in LoadDatabaseLists.
    /// </summary>
    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>
    /// The names of the configured servers, for the server dropdown in the add/edit dialog.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _availableServers = new();

    [ObservableProperty]
    private bool _isAddEditDialogOpen;

    /// <summary>
    /// "Add Database List", or "Edit Database List "&lt;name&gt;"".
    /// </summary>
    [ObservableProperty]
    private string _dialogTitle = "Add Database List";

    /// <summary>
    /// The values shown in the dialog.
    /// </summary>
    [ObservableProperty]
    private string _listName = string.Empty;

    [ObservableProperty]
    private string? _serverName;

    [ObservableProperty]
    private string _filter = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    /// <summary>
    /// Changing the filter type also refreshes the dialog's filter label, watermark and hint.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FilterLabel), nameof(FilterWatermark), nameof(FilterHint))]
    private DatabaseList.FilterType _selectedFilterType;

    /// <summary>
    /// The validation or save error shown in the add/edit dialog.
    /// </summary>
    [ObservableProperty]
    private string? _editorError;

    /// <summary>
    /// All <see cref="DatabaseList.FilterType"/> values, for the dialog's filter type dropdown.
    /// </summary>
    public IReadOnlyList<DatabaseList.FilterType> FilterTypes { get; } = Enum.GetValues<DatabaseList.FilterType>();

    /// <summary>
    /// While true, PreviewCommand cannot execute, so a second preview cannot start while one is
    /// still awaiting.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviewCommand))]
    private bool _isPreviewing;

    /// <summary>
    /// Shown next to the Preview button — the validation error, "Connecting to ...", or the preview result message.
    /// </summary>
    [ObservableProperty]
    private string? _previewMessage;

    [ObservableProperty]
    private bool _previewSucceeded;

    [ObservableProperty]
    private ObservableCollection<string> _previewDatabases = new();

    /// <summary>
    /// The name the list had when the dialog opened — null for an add.
    /// </summary>
    private string? _originalName;

    [ObservableProperty]
    private bool _isDeleteDialogOpen;

    /// <summary>
    /// Shown in the delete dialog — warns about jobs that reference the list.
    /// </summary>
    [ObservableProperty]
    private string? _deleteWarning;

    /// <summary>
    /// True when a database list is selected.
    /// </summary>
    public bool HasSelection => SelectedDatabaseList != null;

    /// <summary>
    /// Label above the database list filter textbox — changes with the filter type.
    /// </summary>
    public string FilterLabel => SelectedFilterType == DatabaseList.FilterType.Regex
      ? "Regex pattern *"
      : "Database names *";

    /// <summary>
    /// Watermark text inside the empty database list filter textbox.
    /// </summary>
    public string FilterWatermark => SelectedFilterType == DatabaseList.FilterType.Regex
      ? "^App_.*"
      : "DB1, DB2, DB3";

    /// <summary>
    /// Help text below the database list filter textbox.
    /// </summary>
    public string FilterHint => SelectedFilterType == DatabaseList.FilterType.Regex
      ? "Case insensitive .NET regular expression matched against every database name on the server"
      : "Comma delimited list of database names (case insensitive)";

    public DatabaseListsViewModel(CalsavoSession calsavoSession, DatabaseServiceRouter router)
    {
      _calsavoSession = calsavoSession;
      _router = router;

      // Starts with the first value Enum.GetValues returns; AddDatabaseList resets to the same
      // value.
      SelectedFilterType = FilterTypes.FirstOrDefault();

      LoadAvailableServers();
      LoadDatabaseLists();
    }

    /// <summary>
    /// Navigating with the "add" parameter opens the add dialog.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
      // Static Equals compares the strings ordinally, so only the exact lowercase "add" opens the
      // dialog.
      if (Equals(parameter, "add"))
      {
        AddDatabaseList();
      }
    }

    private void LoadAvailableServers()
    {
      TryRun(() =>
      {
        // Replaces the whole collection, which also drops any missing server that EditDatabaseList
        // appended earlier.
        AvailableServers = new ObservableCollection<string>(
            _calsavoSession.Configuration.GetAllDatabaseServers()
                       .Select(s => s.Name)
                       .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
      });
    }

    private void LoadDatabaseLists()
    {
      // Captured before the reload because the reload creates new DatabaseList objects, so the
      // selection can only be restored by name.
      var selectedName = SelectedDatabaseList?.Name;

      TryRun(() =>
      {
        DatabaseLists = new ObservableCollection<DatabaseList>(
            _calsavoSession.Configuration.GetAllDatabaseLists()
                       .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase));
      });

      IsEmpty = DatabaseLists.Count == 0;

      // Exact, case-sensitive match; if the list is gone or was renamed, the selection becomes
      // null.
      SelectedDatabaseList = DatabaseLists.FirstOrDefault(l => l.Name == selectedName);
    }

    [RelayCommand]
    private void AddDatabaseList()
    {
      // Reloaded so servers added since the view was created appear in the dropdown.
      LoadAvailableServers();

      if (AvailableServers.Count == 0)
      {
        ErrorMessage = "There are no servers. Add at least one server before creating a database list.";
        return;
      }

      // Null marks add mode: Save skips the rename path and reports "added".
      _originalName = null;
      DialogTitle = "Add Database List";
      ListName = string.Empty;
      // Defaults to the first server in case-insensitive alphabetical order.
      ServerName = AvailableServers.FirstOrDefault();
      Filter = string.Empty;
      Description = string.Empty;
      SelectedFilterType = FilterTypes.FirstOrDefault();
      OpenEditor();
    }

    [RelayCommand]
    private void EditDatabaseList()
    {
      if (SelectedDatabaseList == null)
      {
        return;
      }

      LoadAvailableServers();

      _originalName = SelectedDatabaseList.Name;
      DialogTitle = $"Edit Database List \"{SelectedDatabaseList.Name}\"";
      ListName = SelectedDatabaseList.Name;
      // Null filter and description are shown as empty text so the string properties never hold
      // null.
      Filter = SelectedDatabaseList.Filter ?? string.Empty;
      Description = SelectedDatabaseList.Description ?? string.Empty;
      SelectedFilterType = SelectedDatabaseList.Type;

      // A list loaded from config may reference a server that has since been deleted — it is added to the
      // dropdown so the value is kept, and Save shows an error for it.
      if (!string.IsNullOrEmpty(SelectedDatabaseList.Server) && !AvailableServers.Contains(SelectedDatabaseList.Server))
      {
        AvailableServers.Add(SelectedDatabaseList.Server);
      }

      // Set after the possible append above, so the dropdown contains the value it selects.
      ServerName = SelectedDatabaseList.Server;
      OpenEditor();
    }

    private void OpenEditor()
    {
      // Clears the error and preview results left over from the previous time the dialog was open.
      EditorError = null;
      PreviewMessage = null;
      PreviewDatabases.Clear();
      IsAddEditDialogOpen = true;
    }

    /// <summary>
    /// Returns the first error found, or null; Save and Preview both call it, so both apply the
    /// same rules.
    /// </summary>
    private string? Validate()
    {
      // Validates the trimmed name, the same value Save stores.
      var nameError = ConfigurationName.Validate(ListName.Trim(), "Database list");
      if (nameError != null)
      {
        return nameError;
      }

      if (string.IsNullOrWhiteSpace(ServerName))
      {
        return "Server is required";
      }

      if (string.IsNullOrWhiteSpace(Filter))
      {
        return SelectedFilterType == DatabaseList.FilterType.Regex
          ? "Regex pattern is required"
          : "At least one database name is required";
      }

      if (SelectedFilterType == DatabaseList.FilterType.Regex)
      {
        try
        {
          // The pattern is compiled only to test its syntax; invalid syntax throws
          // ArgumentException, whose message is shown.
          _ = new Regex(Filter);
        }
        catch (ArgumentException e)
        {
          return $"Invalid regex pattern: {e.Message}";
        }
      }

      return null;
    }

    [RelayCommand]
    private void SaveDatabaseList()
    {
      EditorError = Validate();
      if (EditorError != null)
      {
        return;
      }

      var name = ListName.Trim();

      try
      {
        // Checked against the current configuration with a case-sensitive match, which catches a
        // deleted server kept in the dropdown by EditDatabaseList.
        if (!_calsavoSession.Configuration.GetAllDatabaseServers().Any(s => s.Name == ServerName))
        {
          EditorError = $"Server with name \"{ServerName}\" does not exist";
          return;
        }
      }
      catch (Exception e)
      {
        EditorError = e.Message;
        return;
      }

      // Case-insensitive, but the list's own original name is excluded, so editing "Prod" and
      // saving it as "prod" passes this check.
      if (DatabaseLists.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)
                                 && !string.Equals(l.Name, _originalName, StringComparison.OrdinalIgnoreCase)))
      {
        EditorError = $"Database list \"{name}\" already exists";
        return;
      }

      var databaseList = new DatabaseList
      {
        Name = name,
        Server = ServerName!, // validated above
        Filter = Filter.Trim(),
        Type = SelectedFilterType,
        Description = Description.Trim(),
      };

      try
      {
        // Stays zero unless the list is renamed.
        var jobsUpdated = 0;

        var store = _calsavoSession.Configuration;

        // Renaming — delete the old list, add the new one, then point the jobs that referenced the old name at the new one.
        if (_originalName != null && _originalName != name)
        {
          // Delete runs before add, so a store that treats "Prod" and "prod" as the same key ends
          // up holding the new entry.
          store.DeleteDatabaseList(_originalName);
          store.AddOrUpdateDatabaseList(databaseList);

          // Matches job references to the old name exactly and case-sensitively.
          var jobsToUpdate = store.GetAllJobs()
                                  .Where(j => j.DatabaseListNames?.Contains(_originalName) == true);

          foreach (var job in jobsToUpdate)
          {
            // Only exact matches are replaced; the order of the job's other list names is kept.
            job.DatabaseListNames = job.DatabaseListNames!.Select(n => n == _originalName ? name : n).ToList();
            store.AddOrUpdateJob(job);
            jobsUpdated++;
          }
        }
        else
        {
          store.AddOrUpdateDatabaseList(databaseList);
        }

        // The dialog closes only after every store write succeeds; an exception keeps it open and
        // shows the message.
        IsAddEditDialogOpen = false;
        LoadDatabaseLists();
        // Needed after a rename, because LoadDatabaseLists restored the selection by the old name,
        // which no longer exists.
        SelectedDatabaseList = DatabaseLists.FirstOrDefault(l => l.Name == name);
        StatusMessage = _originalName == null
          ? $"Database list \"{name}\" added"
          : $"Database list \"{name}\" updated" + (jobsUpdated > 0 ? $", {jobsUpdated} job(s) now reference the new name" : string.Empty);
      }
      catch (Exception e)
      {
        EditorError = e.Message;
      }
    }

    private bool CanPreview() => !IsPreviewing;

    [RelayCommand(CanExecute = nameof(CanPreview))]
    private async Task PreviewAsync()
    {
      // Clears the previous result before validation, so a failed validation never leaves old
      // databases on screen.
      PreviewDatabases.Clear();
      PreviewSucceeded = false;

      var validationError = Validate();
      if (validationError != null)
      {
        PreviewMessage = validationError;
        return;
      }

      DatabaseServer server;
      try
      {
        // Any exception here is reported as a missing server.
        server = _calsavoSession.Configuration.GetDatabaseServer(ServerName!);
      }
      catch (Exception)
      {
        PreviewMessage = $"Server \"{ServerName}\" does not exist";
        return;
      }

      // A temporary list built from the unsaved dialog fields; Description is not copied.
      var previewList = new DatabaseList
      {
        Name = ListName.Trim(),
        Server = server.Name,
        Filter = Filter.Trim(),
        Type = SelectedFilterType,
      };

      // Set before the await so the command is disabled while the connection runs.
      IsPreviewing = true;
      PreviewMessage = $"Connecting to \"{server.Name}\"...";

      try
      {
        // Exceptions from the preview are not caught here, but the finally block still re-enables
        // the Preview button.
        var result = await new ConnectionChecks(_router).PreviewListAsync(previewList, server);

        PreviewDatabases = new ObservableCollection<string>(result.Databases);
        PreviewSucceeded = result.Succeeded;
        PreviewMessage = result.Message;
      }
      finally
      {
        IsPreviewing = false;
      }
    }

    [RelayCommand]
    private void DeleteDatabaseList()
    {
      if (SelectedDatabaseList == null)
      {
        return;
      }

      // Clears the warning from a previous delete so it cannot carry over to this list.
      DeleteWarning = null;

      // warn about jobs that reference the list — they will fail to run until they are updated
      TryRun(() =>
      {
        // Same exact, case-sensitive name match that renaming uses for job references.
        var jobs = _calsavoSession.Configuration.GetAllJobs()
                              .Where(j => j.DatabaseListNames?.Contains(SelectedDatabaseList.Name) == true)
                              .Select(j => j.Name)
                              .ToList();

        if (jobs.Count > 0)
        {
          DeleteWarning = $"Used by jobs: {string.Join(", ", jobs)}. These jobs will fail to run until they are updated.";
        }
      });

      // The dialog opens even if the job lookup fails, then without a warning.
      IsDeleteDialogOpen = true;
    }

    [RelayCommand]
    private void ConfirmDelete()
    {
      if (SelectedDatabaseList == null)
      {
        return;
      }

      // Captured before the dialog closes and the selection is cleared, for the delete call and
      // the status text.
      var name = SelectedDatabaseList.Name;
      IsDeleteDialogOpen = false;

      // On failure the selection and the loaded lists stay as they were.
      if (TryRun(() => _calsavoSession.Configuration.DeleteDatabaseList(name)))
      {
        SelectedDatabaseList = null;
        LoadDatabaseLists();
        StatusMessage = $"Database list \"{name}\" deleted";
      }
    }

    [RelayCommand]
    private void CancelDialog()
    {
      // One command dismisses whichever dialog is open.
      IsAddEditDialogOpen = false;
      IsDeleteDialogOpen = false;
    }

    [RelayCommand]
    private void Refresh()
    {
      // Servers load before lists so the dialog's dropdown matches the configuration the lists
      // were read from.
      LoadAvailableServers();
      LoadDatabaseLists();
    }
}
