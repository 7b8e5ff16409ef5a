/*
 * Picks how many columns the settings buttons can use and places them in a grid. ChooseColumns
 * returns the first of 4, 2 or 1 that gives each column at least the required width, and Apply
 * fills rows left to right.
 */
using System.Collections.Generic;

namespace SoltaLor.Views;

internal static class SettingsActionLayout
{
    internal static readonly int[] ColumnCandidates = { 4, 2, 1 };

    internal static int ChooseColumns(double availableWidth, double requiredButtonWidth)
    {
        if (availableWidth <= 0)
            return 1;

        foreach (var columns in ColumnCandidates)
        {
            // With 500 available and 150 required, 4 gives 125 (too narrow) and 2 gives 250, so 2
            // is chosen.
            if (columns == 1 || availableWidth / columns >= requiredButtonWidth)
                return columns;
        }

        return 1;
    }

    internal static void Apply(Avalonia.Controls.Grid grid, IReadOnlyList<Avalonia.Controls.Control> items, int columns)
    {
        for (var index = 0; index < items.Count; index++)
        {
            Avalonia.Controls.Grid.SetColumn(items[index], index % columns);
            Avalonia.Controls.Grid.SetRow(items[index], index / columns);
        }

        for (var column = 0; column < grid.ColumnDefinitions.Count; column++)
        {
            // Columns beyond the chosen count get zero width so they take no space.
            grid.ColumnDefinitions[column].Width = column < columns
                ? new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)
                : new Avalonia.Controls.GridLength(0);
        }
    }

}
