/*
 * Modal dialog for choosing developer mode on or off with two radio buttons: OK closes it with
 * DialogResult true when either is checked, and Cancel closes it with false.
 */
using System.Windows;

namespace MisaRel
{
    /// <summary>
    /// Interaction logic for DeveloperWindow.xaml
    /// </summary>
    public partial class DeveloperWindow : Window
    {
        public DeveloperWindow()
        {
            InitializeComponent();

            // IsChecked is nullable, so this selects Off only when On starts explicitly unchecked.
            if (DevOnRadiobtn.IsChecked == false)
            {
                DevOffRadiobtn.IsChecked = true;
            }
        }

        private void OnRadioButtonChecked(object sender, RoutedEventArgs e) { }

        private void OffRadioButtonChecked(object sender, RoutedEventArgs e) { }

        private void btnDevOK_Click(object sender, RoutedEventArgs e)
        {
            // If neither button is checked, OK leaves the dialog open.
            if (DevOnRadiobtn.IsChecked == true)
            {
                this.DialogResult = true;
                this.Close();
            }
            else if (DevOffRadiobtn.IsChecked == true)
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        private void btnDevCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
