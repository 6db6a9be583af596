using System.Windows;

namespace TracktItLights.Wpf
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: the shell the App shows after login, bound to the primary view model.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// App sets DataContext right after construction, before the window is shown.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
