using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CALSAVO.Gui.Services;

namespace CALSAVO.Gui.ViewModels;

/// <summary>
/// Backs the documentation browser: the list of pages, the selected page,
/// plus an "open on the website" command.
/// </summary>
public partial class HelpViewModel : ViewModelBase
{
    private readonly IDialogService _dialogService;

    public HelpViewModel(IDialogService dialogService)
    {
        _dialogService = dialogService;
        _selectedPage = Pages.FirstOrDefault();
    }

    public IReadOnlyList<DocPage> Pages => Documentation.Pages;

    [ObservableProperty]
    private DocPage? _selectedPage;

    [RelayCommand]
    private void OpenOnWebsite()
    {
        _dialogService.Open(SelectedPage?.WebsiteUrl ?? "https://www.product-site.example/docs/");
    }

    /// <summary>Routes links clicked inside a document: in-app docs links switch the page, everything else opens externally.</summary>
    public void OpenLink(string url)
    {
        if (url.StartsWith("/docs/", StringComparison.Ordinal))
        {
            var slug = url["/docs/".Length..].Split('#')[0].TrimEnd('/');
            var page = Pages.FirstOrDefault(p => p.Slug == slug);
            if (page is not null)
            {
                SelectedPage = page;
                return;
            }

            url = "https://www.product-site.example/docs/" + slug;
        }

        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            _dialogService.Open(url);
        }
    }
}
