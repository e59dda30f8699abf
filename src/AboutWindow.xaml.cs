/*
 * Code-behind for an information window whose only behavior is closing itself when its cancel
 * button is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace MisaRel
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
