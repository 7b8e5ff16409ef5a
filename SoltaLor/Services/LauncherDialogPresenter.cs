/*
 * Shows launcher dialogs on the Avalonia UI thread and turns every presentation failure into a
 * logged report and a false result instead of an exception. Calls from other threads are posted to
 * the dispatcher and awaited through a completion source, and the fire-and-forget Show overloads
 * attach an observer to the task. Over a usable owner, the dialog is shown modally and the owner
 * is dimmed by a scrim. That scrim is kept in a per-owner map and counted across nested dialogs.
 * With no usable owner, or when modal display throws InvalidOperationException, the dialog opens
 * as a modeless window.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoltaLor.Services;

/// <summary>
/// Presents launcher modals through a UI-thread choke point.
/// All presentation failures are reported generically, without altering caller state.
/// </summary>
internal static class LauncherDialogPresenter
{
    /// <summary>
    /// Maps each owner that has at least one dimmed dialog open to its scrim. BeginOwnerDim and
    /// EndOwnerDim add and remove entries, and ShowCoreAsync calls them on the UI thread.
    /// </summary>
    private static readonly Dictionary<Window, OwnerScrim> OwnerScrims = new();

    internal static void Show(
        Func<Window> dialogFactory,
        Func<Window> ownerFactory,
        string errorCategory = "DialogPresentationError")
    {
        // The discarded task is wrapped by ObserveAsync, so a fault is reported instead of going
        // unobserved.
        _ = ObserveAsync(ShowAsync(dialogFactory, ownerFactory, errorCategory), errorCategory);
    }

    internal static void Show(
        Window dialog,
        Window owner,
        string errorCategory = "DialogPresentationError")
    {
        _ = ObserveAsync(ShowAsync(dialog, owner, errorCategory), errorCategory);
    }

    internal static async Task<bool> ShowAsync(
        Window dialog,
        Window? owner,
        string errorCategory = "DialogPresentationError")
    {
        ArgumentNullException.ThrowIfNull(dialog);
        return await ExecuteOnUiThreadAsync(
            () => ShowCoreAsync(dialog, owner, errorCategory),
            errorCategory).ConfigureAwait(false);
    }

    /// <summary>
    /// The factories run inside the presentation delegate on the UI thread, so windows are created
    /// there and a factory exception is reported like any other failure.
    /// </summary>
    internal static async Task<bool> ShowAsync(
        Func<Window> dialogFactory,
        Func<Window> ownerFactory,
        string errorCategory = "DialogPresentationError")
    {
        ArgumentNullException.ThrowIfNull(dialogFactory);
        ArgumentNullException.ThrowIfNull(ownerFactory);
        return await ExecuteOnUiThreadAsync(
            () => ShowCoreAsync(dialogFactory(), ownerFactory(), errorCategory),
            errorCategory).ConfigureAwait(false);
    }

    private static async Task<bool> ExecuteOnUiThreadAsync(
        Func<Task<bool>> presentation,
        string errorCategory)
    {
        // From another thread, the presentation is posted and a completion source carries its
        // result back. RunContinuationsAsynchronously keeps the awaiting caller from resuming
        // inline on the UI thread inside TrySetResult.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // ConfigureAwait(true) keeps the rest of the lambda, including reporting, on
                    // the UI thread.
                    completion.TrySetResult(await presentation().ConfigureAwait(true));
                }
                catch (Exception exception)
                {
                    await ReportSafelyAsync(exception, errorCategory).ConfigureAwait(true);
                    // A failure still completes the task with false, so the caller is not left
                    // waiting on the completion.
                    completion.TrySetResult(false);
                }
            });
            return await completion.Task.ConfigureAwait(false);
        }

        try
        {
            return await presentation().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            await ReportSafelyAsync(exception, errorCategory).ConfigureAwait(true);
            return false;
        }
    }

    internal static bool CanUseModalOwner(Window? owner)
    {
        // Usable means visible, not minimized, and not flagged as closing for dialogs. Windows
        // that do not implement ILauncherDialogOwnerState pass the last check.
        return owner is { IsVisible: true, WindowState: not WindowState.Minimized }
            && owner is not ILauncherDialogOwnerState { IsClosingForDialogs: true };
    }

    private static async Task<bool> ShowCoreAsync(
        Window dialog,
        Window? owner,
        string errorCategory)
    {
        try
        {
            if (CanUseModalOwner(owner))
            {
                // Dimming fails when the owner has no overlay layer. The flag makes EndOwnerDim
                // run only when this dialog actually took a dim reference.
                bool dimmed = BeginOwnerDim(owner!);
                // The finally releases the dim reference when the modal closes or throws, before
                // any catch below runs.
                try { await dialog.ShowDialog(owner!); }
                finally { if (dimmed) EndOwnerDim(owner!); }
            }
            else
            {
                dialog.Show();
            }
            return true;
        }
        catch (InvalidOperationException) when (owner is not null)
        {
            // An owner that rejects modal use with InvalidOperationException gets a modeless
            // retry. Without an owner, the exception goes to the general handler.
            try
            {
                dialog.Show();
                return true;
            }
            catch (Exception fallbackException)
            {
                await ReportSafelyAsync(fallbackException, errorCategory).ConfigureAwait(false);
                return false;
            }
        }
        catch (Exception exception)
        {
            await ReportSafelyAsync(exception, errorCategory).ConfigureAwait(false);
            return false;
        }
    }

    internal static Border? GetOwnerScrim(Window owner)
    {
        return OwnerScrims.TryGetValue(owner, out OwnerScrim? scrim)
            ? scrim.ScrimVisual
            : null;
    }

    /// <summary>
    /// Counts references: another dialog on the same owner reuses the scrim and raises its count.
    /// Returns false without dimming when the owner has no overlay layer.
    /// </summary>
    internal static bool BeginOwnerDim(Window owner)
    {
        if (OwnerScrims.TryGetValue(owner, out OwnerScrim? existing))
        {
            existing.OpenDialogs++;
            return true;
        }

        OverlayLayer? overlayLayer = OverlayLayer.GetOverlayLayer(owner);
        if (overlayLayer is null)
            return false;

        // Starts transparent and ignores hit testing, so clicks are not caught by it. The 140 ms
        // opacity transition turns the later switch to 1 into a fade-in.
        var scrim = new Border
        {
            Opacity = 0,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(140)
                }
            }
        };
        // Bound as a dynamic resource, so the brush follows resource changes while the scrim is
        // shown.
        scrim[!Border.BackgroundProperty] = new DynamicResourceExtension("LauncherDialogOverlayBrush");
        var ownerScrim = new OwnerScrim(owner, overlayLayer, scrim);
        ownerScrim.Attach();
        // Set after Attach, so the visual is already in the layer when the opacity change starts
        // the transition.
        scrim.Opacity = 1;
        OwnerScrims[owner] = ownerScrim;
        return true;
    }

    internal static void EndOwnerDim(Window owner)
    {
        if (!OwnerScrims.TryGetValue(owner, out OwnerScrim? scrim))
            return;

        // Only the last closing dialog detaches the scrim; an owner without an entry is ignored.
        scrim.OpenDialogs--;
        if (scrim.OpenDialogs > 0)
            return;

        scrim.Detach();
        OwnerScrims.Remove(owner);
    }

    private static async Task ObserveAsync(Task presentationTask, string errorCategory)
    {
        try
        {
            await presentationTask.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            await ReportSafelyAsync(exception, errorCategory).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A failure of the reporter itself falls back to a console line, so reporting never throws to
    /// its callers.
    /// </summary>
    private static async Task ReportSafelyAsync(Exception exception, string errorCategory)
    {
        try
        {
            await App.LogErrorAndUpload(exception, errorCategory).ConfigureAwait(false);
        }
        catch
        {
            Console.WriteLine(
                $"Unable to report dialog presentation error '{errorCategory}': " +
                $"{exception.GetType().Name}: {exception.Message}");
        }
    }

    /// <summary>
    /// Keeps the scrim sized to its owner while attached. It listens to the owner, to the overlay
    /// layer and to the scrim's own layout passes, and Detach removes every handler that Attach
    /// added.
    /// </summary>
    private sealed class OwnerScrim
    {
        private readonly Window _owner;
        private readonly OverlayLayer _layer;
        private readonly Border _visual;

        internal OwnerScrim(Window owner, OverlayLayer layer, Border visual)
        {
            _owner = owner;
            _layer = layer;
            _visual = visual;
            // Starts at one because a scrim is only created for the first dimmed dialog of an
            // owner.
            OpenDialogs = 1;
        }

        internal int OpenDialogs { get; set; }
        internal Border ScrimVisual => _visual;

        internal void Attach()
        {
            _owner.PropertyChanged += OnSizeSourceChanged;
            _layer.PropertyChanged += OnSizeSourceChanged;
            _layer.Children.Add(_visual);
            _visual.LayoutUpdated += OnLayoutUpdated;
            SyncSize();
            // Invalidating the owner's measure forces a layout pass, so the scrim gets its size
            // right away.
            _owner.InvalidateMeasure();
        }

        internal void Detach()
        {
            _owner.PropertyChanged -= OnSizeSourceChanged;
            _layer.PropertyChanged -= OnSizeSourceChanged;
            _visual.LayoutUpdated -= OnLayoutUpdated;
            _layer.Children.Remove(_visual);
        }

        private void OnSizeSourceChanged(object? sender, AvaloniaPropertyChangedEventArgs change)
        {
            if (change.Property == Visual.BoundsProperty
                || change.Property == TopLevel.ClientSizeProperty)
            {
                SyncSize();
            }
        }

        private void OnLayoutUpdated(object? sender, EventArgs e) => SyncSize();

        private void SyncSize()
        {
            var ownerSize = _owner.ClientSize;
            var layerBounds = _layer.Bounds;
            // Takes the larger of the client size and the layer bounds, so the scrim covers both.
            // For example, client 800x600 and layer 800x620 give 800x620. Zero, negative or
            // non-finite sizes are skipped, and the last good size stays.
            double width = Math.Max(ownerSize.Width, layerBounds.Width);
            double height = Math.Max(ownerSize.Height, layerBounds.Height);
            if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
                return;

            // Writes only on a real change, because this runs on every layout pass of the scrim.
            if (_visual.Width != width)
                _visual.Width = width;
            if (_visual.Height != height)
                _visual.Height = height;
        }
    }
}
