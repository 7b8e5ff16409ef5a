/*
 * Declares the install recovery phases, from a completed preflight through downloading, extracting
 * and finalizing, plus Canceled and Failed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace SoltaLor.Services;

public enum InstallRecoveryPhase
{
    PreflightCompleted,
    Downloading,
    Extracting,
    Finalizing,
    Canceled,
    Failed,
}
