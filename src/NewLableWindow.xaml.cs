/*
 * Code-behind for a modal dialog whose update and cancel buttons report true or false to the
 * opener through DialogResult and then close the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace MisaRel
{
    /// <summary>
    /// Interaction logic for NewLableWindow.xaml
    /// </summary>
    public partial class NewLableWindow : Window
    {
        public NewLableWindow()
        {
            InitializeComponent();
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
           this.DialogResult = true;

            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
          this.DialogResult = false;

            this.Close();
        }
    }
}
