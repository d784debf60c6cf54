/*
 * Code-behind for a first-run user control that does nothing beyond loading its XAML layout
 * through InitializeComponent.
 */
using AppStream.Properties;
using System.Windows;
using System.Windows.Controls;

namespace AppStream.Components.FirstRun
{
    /// <summary>
    /// Interaction logic for DiagnosticConfirmationControl.xaml
    /// </summary>
    public partial class DiagnosticConfirmationControl : UserControl
    {
        public DiagnosticConfirmationControl()
        {
            InitializeComponent();
        }
    }
}
