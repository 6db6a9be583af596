/*
 * Hosts the upgrade view bound to a data context the caller supplies. The custom title bar
 * handlers drag and close it, and the forgot-password button opens Constants.FORGOT_PASSWORD_URL
 * through the shell.
 */
using ProjectConstants;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TracktItLights.Wpf
{
    /// <summary>
    /// Interaction logic for UpgradeToSchoolWindow.xaml
    /// </summary>
    public partial class UpgradeToSchoolWindow : Window
    {
        public UpgradeToSchoolWindow(object dataContext)
        {
            this.DataContext = dataContext;
            InitializeComponent();
        }

        private void TitleBarLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void OnForgotPasswordClicked(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser.
            // Without it, Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo(Constants.FORGOT_PASSWORD_URL) { UseShellExecute = true });
        }
    }
}
