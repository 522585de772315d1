/*
 * Code-behind for a user control whose content is defined in markup.
 */
using Avalonia.Controls;

namespace Taldevan.Desktop.Features.Shell.Views
{
    public partial class WelcomeView : UserControl
    {
        public WelcomeView()
        {
            // Builds the control's content from its paired AXAML file.
            InitializeComponent(true);
        }
    }
}
