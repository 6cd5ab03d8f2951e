namespace CALSAVO.Gui.ViewModels;

/// <summary>A page that takes the parameter it is opened with ("add", a job name).</summary>
public interface INavigationAware
{
    void OnNavigatedTo(object? parameter);
}
