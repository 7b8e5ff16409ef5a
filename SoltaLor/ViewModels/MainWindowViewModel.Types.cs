/*
 * Declares three main window enums: sorting options, install choice dialog results, and install
 * tip actions.
 */
namespace SoltaLor.ViewModels;

public enum SortingOption
{
    Latest,
    Popular,
    Alphabetical,
    DateCreated,
    Recommended,
}

public enum InstallChoiceDialogResult
{
    Closed,
    Primary,
    Secondary
}

public enum InstallTipAction
{
    None,
    ShowNews,
    ShowEvents,
    OpenDiscord,
    OpenWiki,
}
