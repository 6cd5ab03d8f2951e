namespace CALSAVO.Gui.Services;

/// <summary>Folder and file pickers, and opening paths or links with the system.</summary>
public interface IDialogService
{
    Task<string?> PickFolderAsync(string title, string? startDirectory = null);
    Task<string?> PickFileAsync(string title, string? startDirectory = null, params (string Name, string[] Patterns)[] filters);
    void Open(string path);
    void Reveal(string path);
}
