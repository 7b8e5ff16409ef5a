/*
 * Declares a delegate that takes one diagnostic message string and returns nothing.
 */
namespace SoltaLor.Services;

internal delegate void InstallHandoffDiagnosticWriter(string message);
