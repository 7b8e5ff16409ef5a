/*
 * Reports an error through injected delegates and then shows it to the user as a dialog or a
 * notification, using one request record that carries the text, the exception and the optional
 * actions. Reporting is always awaited before anything is shown. When the request's diagnostics
 * yield a support code, the operation is stored first and the code and operation id are put ahead
 * of the diagnostic text. Any reporting failure is written to the console and swallowed, so the
 * user still sees the error. The void methods start the async ones and route their failures to the
 * console through Observe.
 */
namespace SoltaLor.Services
{
    internal sealed record UserFacingErrorRequest(
        string Category,
        string Title,
        string Message,
        Exception Exception,
        string? DiagnosticEntryPrefix = null,
        string? DiagnosticText = null,
        Func<Task>? RetryAction = null,
        bool ShowRunAsAdministratorButton = false,
        bool ShowContactSupportButton = true,
        string? SupportUrl = null,
        string? RecoveryFolderPath = null,
        string? ExternalActionUrl = null,
        string? ExternalActionText = null,
        string? FolderAccessRepairPath = null,
        UpdateOperationDiagnostics? Diagnostics = null);

    internal sealed class UserFacingErrorService
    {
        /// <summary>
        /// Only the Default instance uses this wait, passing it to the flush-and-check call behind
        /// its delivery delegate.
        /// </summary>
        private static readonly TimeSpan ReportDeliveryWait = TimeSpan.FromSeconds(5);

        /// <summary>
        /// A null prefix or diagnostic text from the request reaches App.LogErrorAndUpload as an
        /// empty string.
        /// </summary>
        internal static UserFacingErrorService Default { get; } = new(
            (exception, category, diagnosticEntryPrefix, diagnosticText) =>
                App.LogErrorAndUpload(
                    exception,
                    category,
                    diagnosticEntryPrefix ?? string.Empty,
                    diagnosticText ?? string.Empty),
            UpdateOperationDiagnosticsReporter.EnsureReportedAsync,
            () => App.FlushErrorReportsAndCheckSentAsync(ReportDeliveryWait));

        private readonly Func<Exception, string, string?, string?, Task> _errorLogger;
        private readonly Func<UpdateOperationDiagnostics, Task> _operationReporter;
        private readonly Func<Task<bool>> _reportDelivery;

        internal UserFacingErrorService(
            Func<Exception, string, string?, string?, Task> errorLogger,
            Func<UpdateOperationDiagnostics, Task>? operationReporter = null,
            Func<Task<bool>>? reportDelivery = null)
        {
            _errorLogger = errorLogger ?? throw new ArgumentNullException(nameof(errorLogger));
            // Without a reporter, storing the operation does nothing, so its IsReported stays as
            // it was.
            _operationReporter = operationReporter ?? (_ => Task.CompletedTask);
            // Without a delivery check, the report always counts as not delivered.
            _reportDelivery = reportDelivery ?? (() => Task.FromResult(false));
        }

        internal async Task<bool> ShowDialogAsync(
            UserFacingErrorRequest request,
            Func<Avalonia.Controls.Window?> ownerFactory)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(ownerFactory);
            await ReportSafelyAsync(request).ConfigureAwait(false);
            // The delivery check starts only when a support code exists and is not awaited here,
            // so the dialog can open while it runs; the dialog receives the pending task.
            var reportDelivery = PatchSupportCode.For(request.Diagnostics) is null
                ? null
                : CheckReportDeliveryAsync(request.Diagnostics!);
            // The presenter gets a factory rather than a dialog, plus its own error category built
            // from the request's category.
            return await LauncherDialogPresenter.ShowAsync(
                    () => CreateDialog(request, reportDelivery),
                    ownerFactory,
                    request.Category + "_DialogPresentationError")
                .ConfigureAwait(false);
        }

        internal Task ReportAsync(UserFacingErrorRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            return ReportSafelyAsync(request);
        }

        internal void ShowDialog(UserFacingErrorRequest request, Func<Avalonia.Controls.Window?> ownerFactory)
        {
            // The task Observe returns is discarded, so a failure while showing the dialog only
            // reaches the console.
            Observe(ShowDialogAsync(request, ownerFactory));
        }

        internal async Task ShowNotificationAsync(UserFacingErrorRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            await ReportSafelyAsync(request).ConfigureAwait(false);
            // The notification uses the same user message as the dialog.
            NotificationService.Show(request.Title, BuildUserMessage(request));
        }

        internal void ShowNotification(UserFacingErrorRequest request)
        {
            Observe(ShowNotificationAsync(request));
        }

        internal SoltaLor.Views.ContactSupportError CreateDialog(
            UserFacingErrorRequest request,
            Task<bool>? reportDelivery = null)
        {
            ArgumentNullException.ThrowIfNull(request);
            var dialog = new SoltaLor.Views.ContactSupportError();
            dialog.SetCustomError(
                BuildUserMessage(request),
                request.Title,
                request.Title,
                request.ShowRunAsAdministratorButton);
            // A failing retry is logged under the request's category with the "_UserRetryFailed"
            // suffix.
            dialog.ConfigureActions(
                request.RetryAction,
                request.Category + "_UserRetryFailed",
                request.RecoveryFolderPath,
                request.ShowContactSupportButton);
            dialog.ConfigureExternalAction(request.ExternalActionUrl, request.ExternalActionText);
            dialog.ConfigureFolderAccessRepair(request.FolderAccessRepairPath);
            if (!string.IsNullOrWhiteSpace(request.SupportUrl))
                dialog.SetSupportUrl(request.SupportUrl);
            // The support code is computed again here because CreateDialog can be called on its
            // own; then reportDelivery may be null.
            var supportCode = PatchSupportCode.For(request.Diagnostics);
            if (supportCode is not null)
                dialog.ConfigureSupportCode(supportCode, reportDelivery);

            return dialog;
        }

        internal static string BuildUserMessage(UserFacingErrorRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Only the request's Message is returned, unchanged.
            return request.Message;
        }

        private async Task ReportSafelyAsync(UserFacingErrorRequest request)
        {
            try
            {
                var diagnosticText = request.DiagnosticText;
                var supportCode = PatchSupportCode.For(request.Diagnostics);
                if (supportCode is not null)
                {
                    // The operation is stored before logging; a failure here is swallowed inside
                    // the call, so logging still runs.
                    await ReportOperationSafelyAsync(request.Diagnostics!).ConfigureAwait(false);
                    // For example, with DiagnosticText "disk full" the logged text has three
                    // lines: support_code=…, operation_id=…, disk full; empty or whitespace text
                    // leaves only the first two lines.
                    diagnosticText =
                        $"support_code={supportCode}{Environment.NewLine}" +
                        $"operation_id={request.Diagnostics!.OperationId}" +
                        (string.IsNullOrWhiteSpace(diagnosticText)
                            ? string.Empty
                            : Environment.NewLine + diagnosticText);
                }

                await _errorLogger(
                        request.Exception,
                        request.Category,
                        request.DiagnosticEntryPrefix,
                        diagnosticText)
                    .ConfigureAwait(false);
            }
            catch (Exception loggingFailure)
            {
                // Only the exception's type name and message reach the console; the caller carries
                // on as if reporting had succeeded.
                Console.WriteLine(
                    $"Unable to persist user-facing error report '{request.Category}': " +
                    $"{loggingFailure.GetType().Name}: {loggingFailure.Message}");
            }
        }

        private async Task ReportOperationSafelyAsync(UpdateOperationDiagnostics diagnostics)
        {
            try
            {
                await _operationReporter(diagnostics).ConfigureAwait(false);
            }
            catch (Exception loggingFailure)
            {
                Console.WriteLine(
                    "Unable to store the update operation behind a support code: " +
                    $"{loggingFailure.GetType().Name}: {loggingFailure.Message}");
            }
        }

        private async Task<bool> CheckReportDeliveryAsync(UpdateOperationDiagnostics diagnostics)
        {
            try
            {
                // If the earlier store left the operation unreported, it is tried once more here;
                // if it is still unreported, the result is false and the delivery delegate is
                // never called.
                if (!diagnostics.IsReported)
                {
                    await ReportOperationSafelyAsync(diagnostics).ConfigureAwait(false);
                    if (!diagnostics.IsReported)
                        return false;
                }

                return await _reportDelivery().ConfigureAwait(false);
            }
            catch (Exception deliveryCheckFailure)
            {
                Console.WriteLine(
                    "Unable to check the error report upload: " +
                    $"{deliveryCheckFailure.GetType().Name}: {deliveryCheckFailure.Message}");
                // A failed check counts as not delivered, so the task handed to the dialog does
                // not fault.
                return false;
            }
        }

        /// <summary>
        /// Callers discard this task, so every exception has to be caught here.
        /// </summary>
        private static async Task Observe(Task operation)
        {
            try
            {
                await operation.ConfigureAwait(false);
            }
            catch (Exception presentationFailure)
            {
                Console.WriteLine(
                    "Unable to present a user-facing error: " +
                    $"{presentationFailure.GetType().Name}: {presentationFailure.Message}");
            }
        }
    }
}
