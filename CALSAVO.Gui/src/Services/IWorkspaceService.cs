namespace CALSAVO.Gui.Services;

/// <summary>The workspace the app works in: open, create or close it.</summary>
public interface IWorkspaceService
{
    bool IsOpen { get; }
    string? CurrentPath { get; }
    void Open(string path);
    void Create(string path);
    void Close();
}
