namespace CALSAVO.Gui.Models;

public enum DatabaseRunStatus
{
    Running,
    Succeeded,
    Failed,
    Cancelled
}
