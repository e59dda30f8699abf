/*
 * Code-behind for a dialog that checks a numeric code typed by the user. The text box keeps only
 * digits, and the submit button compares the parsed number with a fixed value and sets
 * DialogResult to true on a match. Cancel sets it to false and closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace MisaRel
{
    /// <summary>
    /// Interaction logic for PasswordWindow.xaml
    /// </summary>
    public partial class PasswordWindow : Window
    {
        public PasswordWindow()
        {
            InitializeComponent();
        }

        private void TxtPassword_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each change strips every run of non-digits, so the box only ever holds digits.
            txtPassword.Text = Regex.Replace(txtPassword.Text, @"[^0-9]+", "");
        }

        private void btnPassword_Click(object sender, RoutedEventArgs e)
        {
            int passwordMatch = 0;
            PasswordUpdateStatus.Text = string.Empty;
            // With only digits present, parsing fails only when the number overflows Int32, which
            // leaves 0 and is then reported as a wrong entry.
            Int32.TryParse(txtPassword.Text, out passwordMatch);
            if(string.IsNullOrEmpty(txtPassword.Text))
            {
                PasswordUpdateStatus.Text = "Please Enter Password....";
                return;
            }
            else if (passwordMatch != 6565)
            {               
                PasswordUpdateStatus.Text = "Wrong Password Entered....";
                return;
            }
            else if (passwordMatch == 6565)
            {
                this.DialogResult = true;
            }
        }

        private void btnPCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;

            this.Close();
        }

    }
}
