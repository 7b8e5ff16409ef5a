/*
 * Declares four setup self-update states, with None as the zero member and so the default value.
 */
namespace SoltaLor.Services;

internal enum SetupSelfUpdateState
{
    None,
    Outdated,
    Ready,
    RunningCopy,
}
