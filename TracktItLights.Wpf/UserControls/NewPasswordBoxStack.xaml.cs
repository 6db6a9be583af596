using System.Windows.Controls;

namespace TracktItLights.Wpf.UserControls
{
    /// <summary>
    /// The new password and its confirmation, for registering and for resetting a password.
    /// Each one keeps its own name scope, so the login view model's FindName on the panel it is given
    /// finds that panel's CreateUserPasswordBox and ConfirmCreateUserPasswordBox.
    /// </summary>
    public partial class NewPasswordBoxStack : StackPanel
    {
        public NewPasswordBoxStack()
        {
            InitializeComponent();
        }
    }
}
