/*
 * Defines host callbacks for language views: flag and info bar updates, an async restart request
 * returning a bool, restoring the previous view, and install screen session arguments.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoltaLor.ViewModels;

internal interface ILanguageViewHost
{
    void UpdateLanguageFlag(string languageCode);
    void EvaluateRegionalInfoBar();
    Task<bool> RequestLauncherRestartAsync();
    void RestorePreviousView();
    IReadOnlyList<string> CreateInstallScreenSessionArguments();
}
