using System;
using System.Windows;

namespace MisaRel
{
    /// <summary>
    /// Interaction logic for IPListWindow.xaml
    /// </summary>
    public partial class IPListWindow : Window
    {
        /// <summary>
        /// The host address that the unit fetches the firmware from, set by OK.
        /// </summary>
        public string IPAddressSelected { get; set; }

        public IPListWindow()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            IPAddressSelected = Convert.ToString(IPListBox.SelectedItem);
            this.DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }
    }
}
