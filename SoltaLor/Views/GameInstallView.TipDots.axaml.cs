/*
 * Builds, in code, a horizontal row of dots spaced 6 apart for the install tips, with one styled
 * Border per item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class GameInstallView : UserControl
{
    private static readonly ITemplate<Panel> InstallTipDotsPanelTemplate =
        new FuncTemplate<Panel>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        });

    private static readonly FuncDataTemplate<object> InstallTipDotTemplate =
        new FuncDataTemplate<object>((_, _) =>
        {
            var dot = new Border();
            dot.Classes.Add("install-tip-dot");
            // Toggles the current class from each item's IsCurrent binding, so styles can set
            // apart the dot whose item is current.
            dot.BindClass("current", new Binding("IsCurrent"), null);
            return dot;
        });
}
