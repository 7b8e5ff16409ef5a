/*
 * Part of the main view model that starts the startup sequence, offers small helpers for the play
 * button, install and exception text, and declares the nested types that the update and install
 * flows share. MetadataProviderSequence tracks provider attempts and version-server results across
 * one metadata lookup. PatchResumeMetadata keeps what a patch download needs to resume. Two
 * exception types carry stall and installation failures. InstallationContext holds the mutable
 * state of one install run.
 */
using Avalonia.Controls;
using AlteRio.Downloads;
using SoltaLor.Assets.Resources;
using SoltaLor.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Version = System.Version;

namespace SoltaLor.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
	/// <summary>
	/// Any exception from the startup sequence is caught and written to the console, so it never
	/// reaches the caller.
	/// </summary>
	private async Task InitializeAsync()
	{
		try
		{
			await StartupCoordinator.Instance.ExecuteStartupSequenceAsync(this);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[STARTUP] Critical startup error: {ex}");
		}
	}

	private void NotifyOnlineReadinessConnectionLost()
	{
		// Transition logging is off here, and the source is tagged as the online readiness check.
		_playButtonManager.SetState(
			PlayButtonState.NoInternet,
			Resources.NoInternetConnection,
			"online_readiness_connection_lost",
			logTransition: false,
			source: "RunOnlineReadinessAsync");
	}

	private void InstallDetectedGameUpdate()
	{
		PrepareForGameInstall(_detectedInstallationState);
	}

	private Window? GetOwnerWindow()
	{
		return GetCurrentWindow();
	}

	internal static string GetExceptionMessageChain(Exception exception)
	{
		var message = exception.Message;
		// At most six inner exceptions are added, each on a new line after an arrow. With eight
		// nested inner exceptions, the result is the outer message plus six more lines.
		for (var depth = 0; exception.InnerException != null && depth < 6; depth++)
		{
			exception = exception.InnerException;
			message += "\n→ " + exception.Message;
		}
		return message;
	}

	private sealed record UpdateRetryContext(
		string OperationId,
		string OperationKind,
		string FailureStage,
		Version? TargetVersion,
		bool CanRetry,
		string? PatchLogPhase = null);

	private sealed class MetadataProviderSequence
	{
		private readonly HashSet<DownloadProvider> _usedProviders = new();
		internal List<string> FailedProviders { get; } = new();
		internal bool HasObservedVersionServerContent { get; private set; }
		internal string? ManifestVersion { get; private set; }

		/// <summary>
		/// Only the used-provider set is cleared, so FailedProviders, ManifestVersion and the
		/// version-server flag carry over into the next candidate sequence.
		/// </summary>
		internal void StartCandidateSequence()
		{
			_usedProviders.Clear();
		}

		/// <summary>
		/// True the first time a provider is asked for in the current candidate sequence.
		/// </summary>
		internal bool ShouldUseNextProvider(DownloadProvider provider)
		{
			return _usedProviders.Add(provider);
		}

		internal void RecordManifestVersion(string? version)
		{
			ManifestVersion = version;
			// Recording a manifest version, even a null one, counts as having seen version-server
			// content.
			HasObservedVersionServerContent = true;
		}

		internal void RecordLocalizedVersionServerSuccess(string url, string content)
		{
			HasObservedVersionServerContent = true;
			NetworkDiagnosticsLogger.Log($"MainViewModel.MetadataProviderSequence: version server answered {url} ({content.Length} characters)");
		}
		/// <summary>
		/// The stopwatch starts when the instance is created, so Elapsed measures the whole lookup,
		/// not one candidate sequence.
		/// </summary>
		private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
		internal TimeSpan Elapsed => _stopwatch.Elapsed;
	}

	private sealed record DiskSpaceShortage(string DriveLabel, long AvailableBytes, long RequiredBytes);

	private sealed class PatchResumeMetadata
	{
		public PatchResumeMetadata(DownloadProvider provider, string? expectedMd5, string? strongEtag)
		{
			Provider = provider;
			ExpectedMd5 = expectedMd5;
			StrongEtag = strongEtag;
		}
		public DownloadProvider Provider { get; }
		public string? ExpectedMd5 { get; }
		public string? StrongEtag { get; }
	}

	private sealed class DownloadStallException : Exception
	{
		public DownloadStallException(string message) : base(message) { }
	}
	
	private sealed class InstallationFailureException : Exception
	{
		public InstallationFailureException(InstallationFailureKind kind, string message, Exception? innerException = null, bool useMessageDirectly = false)
			: base(message, innerException)
		{
			Kind = kind;
			// UseMessageDirectly is only stored here, and callers read it next to Kind.
			UseMessageDirectly = useMessageDirectly;
		}

		public InstallationFailureKind Kind { get; }
		public bool UseMessageDirectly { get; }
	}
	
	private class InstallationContext
	{
		/// <summary>
		/// None of these properties has an initializer, so ProcessedFiles and the other reference
		/// properties stay null until they are set.
		/// </summary>
		public string Directory { get; set; }
		public Version TargetVersion { get; set; }
		public bool ReachedTargetVersion { get; set; }
		public bool Crc32CheckPerformed { get; set; }
		public HashSet<string> ProcessedFiles { get; set; }
		public int TotalFiles { get; set; }
		public IReadOnlyDictionary<string, string>? ExpectedMd5ByFile { get; set; }
	}
}
