/*
 * Names three runtime launcher startup outcomes: acknowledged, running without acknowledgement, or
 * exited before acknowledging.
 */
namespace SoltaLor.Services;

internal enum RuntimeLauncherStartupState
{
    Acknowledged,
    RunningWithoutAcknowledgement,
    ExitedBeforeAcknowledgement,
}
