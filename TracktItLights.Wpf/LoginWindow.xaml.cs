/*
 * Hosts the login view bound to a data context the caller supplies. It moves focus to the password
 * box or the first question box when that box's visibility changes. The custom title bar handlers
 * drag and close the window.
 */
using ProjectConstants;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TracktItLights.Wpf
{
    /// <summary>
    /// Interaction logic for LoginWindow.xaml
    /// </summary>
    public partial class LoginWindow : Window
    {
        public LoginWindow(object dataContext)
        {
            // The data context is set before InitializeComponent, so bindings resolve against it
            // from the start.
            this.DataContext = dataContext;
            InitializeComponent();
        }

        /// <summary>
        /// This fires on both show and hide. Focus on an element that is not visible returns false,
        /// so only the change to visible moves focus.
        /// </summary>
        private void LoginPasswordBoxVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var passwordBox = sender as PasswordBox;
            if (passwordBox == null) return;
            passwordBox.Focus();
        }
        private void RegisterFirstQuestionTextBoxVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null) return;
            textBox.Focus();
        }

        private void TitleBarLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be held down, so it is only wired to a left-button
            // press.
            this.DragMove();
        }

        private void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }


    }
}
