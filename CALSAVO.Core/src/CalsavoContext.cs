namespace CALSAVO.Core;

/// <summary>The folder the session works in: the workspace, or where one is to be created.</summary>
public class CalsavoContext
{
    public string WorkingDirectory { get; set; } = Environment.CurrentDirectory;
}
