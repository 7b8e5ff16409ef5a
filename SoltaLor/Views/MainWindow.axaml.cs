/*
 * Main window that loads its XAML-defined layout, then sets its title from the resource string
 * Resources.Launcher.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SoltaLor.ViewModels;

namespace SoltaLor.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        this.InitializeComponent();
        this.Title = Assets.Resources.Resources.Launcher;
    }
}
