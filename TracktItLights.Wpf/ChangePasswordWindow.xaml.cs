/*
 * Window code that drags the window from its title bar, closes it on cancel, and refocuses the
 * current-password box.
 */
using System.Windows;
using System.Windows.Input;

namespace TracktItLights.Wpf
{

    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        public ChangePasswordWindow()
        {
            InitializeComponent();
        }

        void TitleBarLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be held, which this handler's mouse-down event
            // provides.
            DragMove();
        }

        void OnCancelClicked(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void CurrentPasswordVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Runs on both show and hide.
            CurrentPasswordBox.Focus();
        }
    }
}
