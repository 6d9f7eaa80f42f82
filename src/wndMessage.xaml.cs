using System.Windows;

namespace MobileTones
{
    /// <summary>
    /// Interaction logic for wndMessage.xaml
    /// </summary>
    public partial class wndMessage : Window
    {
        public wndMessage()
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
        }

        // OK and Continue both answer true: only Cancel stops the caller.
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
