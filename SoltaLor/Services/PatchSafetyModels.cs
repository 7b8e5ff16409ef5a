/*
 * Plain data holders for the patch-safety flow: an inspection outcome, a marker describing a
 * started patch, a recovery decision, a patch-chain check result, and the file paths for one
 * patch. Only PendingPatchInfo carries Newtonsoft attributes, so it is the one shaped for JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SoltaLor.Services;

internal sealed class PatchSafetyInspectionResult
{
    public PatchSafetyStatus Status { get; init; }
    public string? Error { get; init; }
}

internal sealed class PendingPatchInfo
{
    /// <summary>
    /// New markers get this through the StateVersion default. A marker read from JSON without a
    /// stateVersion key also ends up as 1, because Newtonsoft keeps the initializer value when a
    /// key is absent.
    /// </summary>
    public const int CurrentStateVersion = 1;

    /// <summary>
    /// The explicit JsonProperty names fix the JSON keys, so renaming these C# properties does not
    /// change the stored marker format.
    /// </summary>
    [JsonProperty("stateVersion")]
    public int StateVersion { get; init; } = CurrentStateVersion;

    [JsonProperty("fileName")]
    public string FileName { get; init; } = string.Empty;

    [JsonProperty("sourceVersion")]
    public string SourceVersion { get; init; } = string.Empty;

    [JsonProperty("targetVersion")]
    public string TargetVersion { get; init; } = string.Empty;

    [JsonProperty("expectedMd5")]
    public string? ExpectedMd5 { get; init; }

    [JsonProperty("startedUtc")]
    public DateTimeOffset StartedUtc { get; init; }

    [JsonProperty("lastAttemptUtc")]
    public DateTimeOffset LastAttemptUtc { get; init; }

    /// <summary>
    /// Starts at 1, so a freshly built marker already counts its first attempt, and one read
    /// without the key also counts as 1.
    /// </summary>
    [JsonProperty("attemptCount")]
    public int AttemptCount { get; init; } = 1;

    /// <summary>
    /// When null, this is left out of the JSON entirely rather than written as null.
    /// </summary>
    [JsonProperty("packages", NullValueHandling = NullValueHandling.Ignore)]
    public IReadOnlyList<string>? Packages { get; init; }

    /// <summary>
    /// The serializer never reads or writes this, so a deserialized marker always has false here;
    /// only code that builds the object directly can set it.
    /// </summary>
    [JsonIgnore]
    public bool IsLegacyMarker { get; init; }
}

internal sealed class PatchRecoveryEvaluation
{
    public PatchRecoveryDecision Decision { get; init; }
    public PatchInstallerMd5Status Md5Status { get; init; }
    public string? ExpectedMd5 { get; init; }
    public string? ActualMd5 { get; init; }
    public string? Error { get; init; }
    public bool CanOfferUserRetry { get; init; }

    public string Code { get; init; } = string.Empty;
}

internal sealed class PatchChainValidationResult
{
    public bool IsValid { get; init; }
    public string? Error { get; init; }
    public bool ExceedsPatchLimit { get; init; }
    public int RequiredPatchCount { get; init; }
    public bool LocalVersionUnknown { get; init; }
    /// <summary>
    /// Defaults to an empty array so callers can enumerate Files without a null check when it is
    /// not set.
    /// </summary>
    public IReadOnlyList<string> Files { get; init; } = System.Array.Empty<string>();
}

internal sealed class PatchFilePaths
{
    public string FileName { get; init; } = string.Empty;
    public string TemporaryPath { get; init; } = string.Empty;
    public string DestinationPath { get; init; } = string.Empty;
}
