/*
 * Code-behind for a WPF progress window that forwards its Cancel and Close button clicks to
 * subscribers through the OnCancel and OnClose events, passing the window itself as the sender.
 */
using System.Windows;

namespace ValvaVel.Views
{
    /// <summary>
    /// Interaction logic for ProgressBarView.xaml
    /// </summary>
    public partial class ProgressBarView : Window
    {

        public delegate void OnCancelHandler(object sender);
        public event OnCancelHandler OnCancel;

        public delegate void OnClosedHandler(object sender);
        public event OnClosedHandler OnClose;

        public ProgressBarView()
        {
            InitializeComponent();
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional invoke means a click with no subscribers does nothing.
            OnCancel?.Invoke(this);
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            OnClose?.Invoke(this);
        }

    }
}
