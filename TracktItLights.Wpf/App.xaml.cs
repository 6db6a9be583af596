/*
 * Starts the program from the view model that PrimaryViewModelFactory returns, cast to
 * MainWindowCompositeViewModel. Each of its window events gets a handler that opens, reuses or
 * closes one of the windows held in the fields. Those fields are the only record of which windows
 * exist. The certificate and report generators are handed over as delegates, and the certificate
 * text style is set, before Setup runs. The main window is built only on the first successful
 * login, and from then on closing it ends the program.
 */
using System.Windows;
using NorleLor.DI;
using NorleLor.ViewModels;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using TracktItLights.Wpf.DocumentCreation;

namespace TracktItLights.Wpf
{
    /// <summary>
    /// Interaction logic for App.xaml: the start of the program. It takes the primary view model, opens the
    /// window each of its events stands for, hands it the certificate and report generators and then sets it up.
    /// </summary>
    public partial class App : Application
    {
        private MainWindowCompositeViewModel _viewModel;
        private MainWindow _mainWindow;
        private LoginWindow _loginWindow;
        private UpgradeToSchoolWindow _upgradeToSchoolWindow;
        private ChangePasswordWindow _changePasswordWindow;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // The cast throws InvalidCastException if the factory returns another type; the
            // handlers below need the concrete type's events.
            _viewModel = (MainWindowCompositeViewModel)PrimaryViewModelFactory.GetPrimaryViewModel();

            // Setup raises LoginWindowHandler at once, so every handler is attached first.
            _viewModel.LoginWindowHandler += (s, args) =>
            {
                // A second login request while the login window is open brings that window forward
                // instead of opening another.
                if (_loginWindow != null && _loginWindow.IsVisible)
                {
                    _loginWindow.Activate();
                    return;
                }
                _loginWindow = new LoginWindow(_viewModel.LoginViewModel);
                _loginWindow.Show();
            };
            _viewModel.LoginSuccessHandler += (s, args) =>
            {
                // Only the first successful login builds the main window; later ones reuse it.
                if (_mainWindow == null)
                {
                    _mainWindow = new MainWindow { DataContext = _viewModel };
                    MainWindow = _mainWindow;
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                }
                // The main window is shown before the login window is closed, so a window stays
                // open in between.
                _mainWindow.Show();
                CloseWindow(_loginWindow);
            };
            _viewModel.ForgotPasswordHandler += (s, args) =>
            {
                _viewModel.LoginViewModel.Clear();
                _loginWindow.ForgotPasswordPanel.Visibility = Visibility.Visible;
            };
            _viewModel.UpgradeToSchoolHandler += (s, args) =>
            {
                _upgradeToSchoolWindow = new UpgradeToSchoolWindow(_viewModel.LoginViewModel);
                _upgradeToSchoolWindow.Show();
            };
            _viewModel.UpgradeToSchoolSuccessfulHandler += (s, args) => CloseWindow(_upgradeToSchoolWindow);
            _viewModel.ChangePasswordHandler += (s, args) =>
            {
                // Setting Owner keeps the password window above the main window and closes it with
                // the main window.
                _changePasswordWindow = new ChangePasswordWindow { DataContext = _viewModel.LoginViewModel, Owner = _mainWindow };
                _changePasswordWindow.Show();
            };
            _viewModel.PasswordChangedHandler += (s, args) => CloseWindow(_changePasswordWindow);
            // Each registered behaviour opens its own window, which no field keeps.
            _viewModel.BehaviourRegisteredHandler += (s, args) => new LoggedBehaviourWindow(args.Behaviour, args.Category).Show();
            _viewModel.RestoreUpTrafficLightSelectedHandler += (s, args) =>
            {
                // Before the first login there is no main window to bring forward.
                if (_mainWindow == null) return;
                if (_mainWindow.WindowState == WindowState.Minimized) _mainWindow.WindowState = WindowState.Normal;
                _mainWindow.Activate();
            };
            _viewModel.OnTopChangedHandler += (s, args) => _viewModel.IsAlwaysOnTop = args.Value;

            _viewModel.XpsCertificateGenerator(CertificateGenerator.CreateStarCertificate);
            ((ReportViewModel)((ExtendedCompositeViewModel)_viewModel.ExtendedViewModel).ReportViewModel).XpsReportGenerator(ReportGenerator.CreateReport);
            // FindResource throws if no resource has this key.
            CertificateGenerator.SetTextBlockStyle((Style)FindResource("CertificateTextBlockStyle"));

            _viewModel.Setup();
        }

        /// <summary>
        /// Closes a window that is still open.
        /// </summary>
        private static void CloseWindow(Window window)
        {
            // A null window was never opened, and one that is not visible is already closed or
            // hidden, so neither is touched.
            if (window != null && window.IsVisible) window.Close();
        }
    }
}
