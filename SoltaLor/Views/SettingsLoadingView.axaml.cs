/*
 * Avalonia user-control code-behind whose constructor only loads the control's layout from its
 * paired AXAML markup.
 */
using Avalonia.Controls;

namespace SoltaLor.Views
{
    public partial class SettingsLoadingView : UserControl
    {
        public SettingsLoadingView()
        {
            InitializeComponent();
        }
    }
}
