/*
 * Code-behind for a user control whose layout comes entirely from markup.
 */
using Avalonia.Controls;

namespace SoltaLor.Views
{
    public partial class NoInternetView : UserControl
    {
        public NoInternetView()
        {
            // Builds the control tree from the paired markup file.
            InitializeComponent();
        }
    }
}
