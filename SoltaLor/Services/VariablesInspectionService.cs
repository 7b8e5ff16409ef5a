/*
 * Declares four enums for the language settings source status, the language save status, the state
 * of saved variables, and local connection blocking.
 */
namespace SoltaLor.Services;

internal enum LanguageSettingsSourceStatus
{
    Missing,
    Loaded,
    Unreadable
}

internal enum LanguageSaveStatus
{
    Success,
    NotReady,
    InProgress,
    ReadFailed,
    WriteFailed
}

internal enum SaveVariablesState
{
    Sound,
    Empty,
    NulBytes,
    Truncated,
    Unreadable
}

internal enum LocalConnectionBlock
{
    None,
    BlockedLocally,
    SecureChannel
}
