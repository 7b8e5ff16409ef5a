/*
 * Adapts the ILanguageViewHost contract to the main view model, passing each call straight to the
 * MainViewModel given at construction. The restart request is the one call that uses no instance
 * state: it shows the static confirmation dialog with localized restart text and returns that
 * dialog's task.
 */
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoltaLor.ViewModels;

internal sealed class MainLanguageViewHost : ILanguageViewHost
{
    private readonly MainViewModel _mainViewModel;

    internal MainLanguageViewHost(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
    }

    public void UpdateLanguageFlag(string languageCode)
    {
        _mainViewModel.UpdateLanguageFlag(languageCode);
    }

    public void EvaluateRegionalInfoBar()
    {
        _mainViewModel.EvaluateRegionalInfoBar();
    }

    public Task<bool> RequestLauncherRestartAsync()
    {
        return MainViewModel.RequestShowConfirmationDialog(Resources.LauncherRestartMessage, Resources.LauncherRestartHeader);
    }

    public void RestorePreviousView()
    {
        _mainViewModel.RestorePreviousView();
    }

    public IReadOnlyList<string> CreateInstallScreenSessionArguments()
    {
        return _mainViewModel.CreateInstallScreenSessionArguments();
    }
}
