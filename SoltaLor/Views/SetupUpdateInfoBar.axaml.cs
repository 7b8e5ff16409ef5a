/*
 * Avalonia user-control code-behind that adds no logic; its constructor only builds the UI
 * declared in AXAML.
 */
using Avalonia.Controls;

namespace SoltaLor.Views
{
    public partial class SetupUpdateInfoBar : UserControl
    {
        public SetupUpdateInfoBar()
        {
            InitializeComponent();
        }
    }
}
