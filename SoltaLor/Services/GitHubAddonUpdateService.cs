/*
 * Data carriers for add-on update runs: a per-add-on result, a batch result that groups them, the
 * temporary workspace paths and a recovery outcome. The only logic shown is the batch result's
 * filtering of its entries by status.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;

namespace SoltaLor.Services;

internal sealed class AddonUpdateResult
{
    internal required string OperationId { get; init; }

    internal required string AddonName { get; init; }

    internal required AddonUpdateStatus Status { get; init; }

    internal bool Succeeded => Status == AddonUpdateStatus.Succeeded;

    /// <summary>
    /// FailurePhase, UserMessage and DiagnosticLog default to empty strings rather than null, so
    /// readers need no null checks.
    /// </summary>
    internal string FailurePhase { get; init; } = string.Empty;

    internal string UserMessage { get; init; } = string.Empty;

    internal string? RecoveryPath { get; init; }

    internal string DiagnosticLog { get; init; } = string.Empty;

    internal Exception? Exception { get; init; }
}

internal sealed class AddonBatchUpdateResult
{
    internal required string OperationId { get; init; }

    internal required IReadOnlyList<AddonUpdateResult> Results { get; init; }

    /// <summary>
    /// Successful, Failed and Skipped split Results by status. A Skipped entry is not Succeeded,
    /// yet it is kept out of Failed. Each property builds a new array on every read.
    /// </summary>
    internal IReadOnlyList<AddonUpdateResult> Successful =>
        Results.Where(result => result.Succeeded).ToArray();

    internal IReadOnlyList<AddonUpdateResult> Failed =>
        Results.Where(result => !result.Succeeded && result.Status != AddonUpdateStatus.Skipped).ToArray();

    internal IReadOnlyList<AddonUpdateResult> Skipped =>
        Results.Where(result => result.Status == AddonUpdateStatus.Skipped).ToArray();
}

internal sealed class AddonUpdateWorkspace
{
    internal required string OperationId { get; init; }

    internal required string RootPath { get; init; }

    internal required string ArchivePath { get; init; }

    internal required string ExtractPath { get; init; }
}

internal sealed class AddonRecoveryResult
{
    internal required string OperationPath { get; init; }

    internal required bool Succeeded { get; init; }

    internal required string DiagnosticLog { get; init; }
}
