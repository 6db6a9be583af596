/*
 * Coordinates the main window's lock and login state, background sync and routing between child
 * view models. The constructor subscribes this instance to the message centre under
 * IPrimaryCompositeViewModel and hooks LoginViewModel and ISyncManager events. A true
 * ViewModelMessage<bool> from ILoginViewModel unlocks the window, starts a 12-hour logout timer
 * and, on the first success in the process, sets up the child view models. Locking closes extended
 * views, shows login and stops sync. State shared across these paths includes the inherited IsLock
 * and IsBusy, and the static _IsSetup, which is shared by every instance.
 */
using System;
using System.Windows.Documents;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using DelegateCommand;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.Printing.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.CustomEventArgs;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.SyncManager.Interfaces;
using NorleLor.ViewModels.VMMessage;

namespace NorleLor.ViewModels
{
    public class MainWindowCompositeViewModel : BaseViewModel, IPrimaryCompositeViewModel, IMessageSubscriber
    {
        public event EventHandler LoginWindowHandler;
        public event EventHandler LoginSuccessHandler;
        public event EventHandler<ErrorMessageEventArgs> ErrorHandler;
        public event EventHandler ForgotPasswordHandler;
        public event EventHandler RestoreUpTrafficLightSelectedHandler;
        public event EventHandler<BehaviourLoggedEventArgs> BehaviourRegisteredHandler;
        public event EventHandler ChangePasswordHandler;
        public event EventHandler PasswordChangedHandler;
        public event EventHandler<OnApplicationSettingChangedEventArgs> OnTopChangedHandler;
        public event EventHandler UpgradeAvailableHandler;
        public event EventHandler UpgradeToSchoolHandler;
        public event EventHandler UpgradeToSchoolSuccessfulHandler;

        /// <summary>
        /// Created on first use by SetupLogoutTimer and reused after that, so the Tick handler is
        /// attached only once.
        /// </summary>
        private DispatcherTimer _logoutTimer;
        private readonly ILoginUser _credentialManager;
        private readonly ISend _sendMessage;
        private readonly ICreatePrintReport _printReport;
        private readonly ISyncManager _syncManager;
        private readonly IAuthenticate _authenticate;
        
        /// <summary>
        /// Static, so once any instance finishes its first login, later instances skip child setup.
        /// Until it is set, refresh-all notifications from the sync manager are ignored.
        /// </summary>
        private static bool _IsSetup;
        /// <summary>
        /// Set through XpsCertificateGenerator and passed unchanged to CreateCertificate. It stays
        /// null until that method is called.
        /// </summary>
        private Func<bool, string, string, string, FixedDocument> _certificateGenerator;

        #region Fields

        private bool _showLogin;

        private bool _showSaveChangesMessage;

        private IVerticalCompositeViewModel _verticalViewModel;

        private Interfaces.ExpandedWindowInterfaces.IExtendedCompositeViewModel _extendedViewModel;

        private ILoginViewModel _loginViewModel;

        private bool _isSyncing;

        private ICommand _lockCommand;

        private ICommand _hideSaveChangesMessageCommand;

        private ICommand _syncDataCommand;

        private bool _isAlwaysOnTop;
        #endregion

        #region Public Properties

        /// <summary>
        /// This setter and the ones below return early on an equal value, so PropertyChanged fires
        /// only on a real change.
        /// </summary>
        public bool ShowLogin
        {
            get { return _showLogin; }
            private set
            {
                if(_showLogin == value) return;
                _showLogin = value;
                OnPropertyChanged();
            }
        }

        public bool ShowSaveChangesMessage
        {
            get{return _showSaveChangesMessage;}
            private set
            {
                if(_showSaveChangesMessage == value)return;
                _showSaveChangesMessage = value;
                OnPropertyChanged();
            }
        }

        public IVerticalCompositeViewModel VerticalViewModel
        {
            get { return _verticalViewModel; }
            set
            {
                if(Equals(_verticalViewModel, value))return;
                _verticalViewModel = value;
                OnPropertyChanged();
            }
        }

        public Interfaces.ExpandedWindowInterfaces.IExtendedCompositeViewModel ExtendedViewModel
        {
            get { return _extendedViewModel; }
            set
            {
                if(Equals(_extendedViewModel, value))return;
                _extendedViewModel = value;
                OnPropertyChanged(); 
            }
        }
        
        public ILoginViewModel LoginViewModel
        {
            get { return _loginViewModel; }
            set
            {
                if(Equals(_loginViewModel, value))return;
                _loginViewModel = value;
                OnPropertyChanged();
            }
        }

        public bool IsSyncing
        {
            get { return _isSyncing; }
            private set
            {
                if(_isSyncing == value)return;
                _isSyncing = value;
                OnPropertyChanged();
            }
        }
        #endregion

        /// <summary>
        /// Starts locked with the login view shown. ShowLogin is set last, after every handler is
        /// attached.
        /// </summary>
        public MainWindowCompositeViewModel(
            IVerticalCompositeViewModel verticalViewModel, 
            Interfaces.ExpandedWindowInterfaces.IExtendedCompositeViewModel extendedViewModel, 
            ILoginViewModel loginViewModel,
            ILoginUser credentialManager,
            ICreatePrintReport createPrint,
            ISyncManager syncManager,
            IAuthenticate authenticate)
        {
            IsLock = true;
            _credentialManager = credentialManager;
            _printReport = createPrint;
            _syncManager = syncManager;
            _authenticate = authenticate;
            // SyncDataCommand always syncs without a full refresh. A full refresh comes only
            // through LoginProHandler.
            LockCommand = new Command(OnLock);
            HideSaveChangesMessageCommand = new Command(OnHideSaveChanges);
            SyncDataCommand = new Command(() =>
            {
                StartSync(false);
            });

            // Casting to ISubscribe requires the message centre to implement both ISend and
            // ISubscribe. Registering under the interface type lets messages aimed at
            // IPrimaryCompositeViewModel reach Receive and ReceiveAsync.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            ((ISubscribe)_sendMessage).Subscribe<MainWindowCompositeViewModel>(this, typeof(IPrimaryCompositeViewModel));

            VerticalViewModel = verticalViewModel;
            ExtendedViewModel = extendedViewModel;
            LoginViewModel = loginViewModel;
            // These lambdas are never detached, so LoginViewModel keeps this instance reachable
            // for as long as it lives.
            LoginViewModel.ForgotPasswordHandler += (s, e) => OnForgotPassword();
            LoginViewModel.ChangePasswordSuccessfulHandler += (s, e) => OnPasswordChanged();
            LoginViewModel.UpgradeHandler += (s, e) => OnUpgradeToSchool();
            LoginViewModel.UpgradeSuccessfulHandler += (s, e) => OnUpgradeToSchoolSuccessful();
            LoginViewModel.LoginProHandler += (s, e) => StartSync(e.IsRefreshAllData);
            // Before first setup this returns early. After it, two messages with Value 0 go out:
            // one to IClassViewModel and one to the extended view model.
            _syncManager.HasRefreshAllDataHandler += (s, e) =>
            {
                if(!_IsSetup) return;
                _sendMessage.Send(new ViewModelMessage<int>
                {
                    To = typeof(IClassViewModel),
                    Value = 0,
                    From = typeof(Interfaces.ExpandedWindowInterfaces.IExtendedCompositeViewModel)
                });

                _sendMessage.Send(new ViewModelMessage<int>
                {
                    To = typeof(Interfaces.ExpandedWindowInterfaces.IExtendedCompositeViewModel),
                    Value = 0,
                    From = typeof(IPrimaryCompositeViewModel)
                });
                                
            };
            // Clears the extended view's undo history before data starts changing, so edits made
            // before the sync cannot be undone against refreshed data.
            _syncManager.SyncStartedHandler += (s, e) =>
            {
                ExtendedViewModel.ClearUndoEventHistory();
                IsSyncing = true;
            };
            // Sends Value 1 to the extended view model before IsSyncing drops back to false.
            _syncManager.SyncCompletedHandler += (s, e) =>
            {
                _sendMessage.Send(new ViewModelMessage<int>
                {
                    To = typeof(Interfaces.ExpandedWindowInterfaces.IExtendedCompositeViewModel),
                    Value = 1,
                    From = typeof(IPrimaryCompositeViewModel)
                });
                IsSyncing = false;
            };
            ShowLogin = true;
        }

        /// <summary>
        /// The interval is 12 hours, and the DispatcherTimer raises Tick on the UI dispatcher. The
        /// early return keeps repeated calls from creating a second timer.
        /// </summary>
        private void SetupLogoutTimer()
        {
            if(_logoutTimer != null)return;
            _logoutTimer = new DispatcherTimer
            {
                Interval = new TimeSpan(12,0,0)
            };
            _logoutTimer.Tick += LogoutTimer_Tick;
        }
        /// <summary>
        /// The timer is never stopped when the window locks, so ticks that arrive while locked are
        /// ignored here. An unlocked tick goes through OnLock's locking branch.
        /// </summary>
        private void LogoutTimer_Tick(object sender, EventArgs e)
        {
            if (IsLock) return;
            OnLock();
        }

        /// <summary>
        /// The null check lets the timer be created lazily the first time a login succeeds.
        /// </summary>
        private void StartLogoutTimer()
        {
            if(_logoutTimer == null)SetupLogoutTimer();
            _logoutTimer.Start();
        }

        /// <summary>
        /// Because this is async void, OnLoginSuccess gets control back at the first await, and
        /// exceptions cannot reach it. _IsSetup is set before both setups finish. The extended view
        /// model is set up before the vertical one.
        /// </summary>
        private async void SetupViewModelsFireAndForget()
        {
            await ExtendedViewModel.SetupAsync();
            await VerticalViewModel.SetupAsync();
            if (!IsFreeVersion) ExtendedViewModel.UpgradeToSchoolPropertyChanged();
        }


        /// <summary>
        /// Entry point for the first display: it opens the login window in either first-user mode
        /// or normal login mode.
        /// </summary>
        public void Setup()
        {
            GetUserStatus();
        }
        
        #region Commands

        public ICommand LockCommand
        {
            get { return _lockCommand; }
            private set
            {
                if(Equals(_lockCommand, value))return;
                _lockCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand HideSaveChangesMessageCommand
        {
            get { return _hideSaveChangesMessageCommand; }
            private set
            {
                if(Equals(_hideSaveChangesMessageCommand, value))return;
                _hideSaveChangesMessageCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand SyncDataCommand
        {
            get { return _syncDataCommand; }
            private set
            {
                if(Equals(_syncDataCommand, value))return;
                _syncDataCommand = value;
                OnPropertyChanged();
            }
        }

        public bool IsAlwaysOnTop
        {
            get { return _isAlwaysOnTop; }
            set
            {
                if(_isAlwaysOnTop == value)return;
                _isAlwaysOnTop = value;
                OnPropertyChanged();
            }
        }
        #endregion
           
        /// <summary>
        /// Bound through HideSaveChangesMessageCommand. It hides the message that Receive shows on
        /// a Value 1 from the extended view model.
        /// </summary>
        private void OnHideSaveChanges()
        {
            ShowSaveChangesMessage = false;
        }

        /// <summary>
        /// Extended views are closed in both branches. If already locked, the login view is cleared
        /// and reopened in the right mode, with the same user check as GetUserStatus. Otherwise the
        /// window locks, login is shown and sync stops.
        /// </summary>
        private void OnLock()
        {
            ExtendedViewModel.CloseExtendedViews();

            if (IsLock)
            {
                LoginViewModel.Clear();
                var doUsersExist = ((ICreateUser)_credentialManager).DoUsersExist();
                OnLoginWindow();
                if (!doUsersExist)
                {
                    LoginViewModel.SetHasNoUsers();
                    return;
                }

                LoginViewModel.SetLoginUser();
                return;
            }

            ShowLogin = true;
            IsLock = true;
            StopSync();
        }

        /// <summary>
        /// InitAsync is not awaited, so Start is called right after it returns.
        /// </summary>
        private void StartSync(bool isRefreshAll)
        {
            _syncManager.InitAsync(isRefreshAll);
            _syncManager.Start();
        }

        private void StopSync()
        {
            _syncManager.Stop();
        }


        /// <summary>
        /// OnLoginWindow runs before the mode is chosen, so LoginViewModel.Setup always happens
        /// before SetHasNoUsers or SetLoginUser. When no users exist, the login view is put into
        /// first-user mode instead.
        /// </summary>
        private void GetUserStatus()
        { 
            var doUsersExist = ((ICreateUser)_credentialManager).DoUsersExist();
            OnLoginWindow();

            if (!doUsersExist)
            {
                LoginViewModel.SetHasNoUsers();
                return;
            }

            LoginViewModel.SetLoginUser();
        }


        /// <summary>
        /// Like the other raisers below, this passes null as the sender, so subscribers cannot tell
        /// which instance raised it.
        /// </summary>
        private void OnPasswordChanged()
        {
            PasswordChangedHandler?.Invoke(null,EventArgs.Empty);
        }

        private void OnLoginWindow()
        {
            LoginViewModel.Setup();
            LoginWindowHandler?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Order here: notify listeners, clear the entered credentials, hide login, unlock, then
        /// start the logout timer. First-time child setup runs only while _IsSetup is still false.
        /// </summary>
        private void OnLoginSuccess()
        {

            LoginSuccessHandler?.Invoke(null, EventArgs.Empty);
            LoginViewModel.Clear();
            ShowLogin = false;
            
            if (IsLock) IsLock = false;
            
            StartLogoutTimer();
            if (!_IsSetup)
            {
                SetupViewModelsFireAndForget();
                _IsSetup = true;
            }
        }

        private void OnForgotPassword()
        {
            ForgotPasswordHandler?.Invoke(null, EventArgs.Empty);
        }

        private void OnRestoreUpTrafficLightSelected()
        {
            RestoreUpTrafficLightSelectedHandler?.Invoke(null, EventArgs.Empty);
        }

        private void OnBehaviourRegistered(Behaviour behaviour, BehaviourCategory category)
        {
            BehaviourRegisteredHandler?.Invoke(null, new BehaviourLoggedEventArgs(behaviour, category));
        }

        private void OnChangePassword()
        {
            ChangePasswordHandler?.Invoke(null, EventArgs.Empty);
        }

        private void OnOnTopChanged(bool onTop)
        {
            OnTopChangedHandler?.Invoke(null, new OnApplicationSettingChangedEventArgs(onTop));
        }

        private void OnUpgradeToSchool()
        {
            UpgradeToSchoolHandler?.Invoke(null, EventArgs.Empty);
        }

        private void OnUpgradeToSchoolSuccessful()
        {
            UpgradeToSchoolSuccessfulHandler?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// IsBusy guards against re-entry while a certificate is being built. The callback writes
        /// the FixedDocument to a fixed XPS file in the user's Personal folder and returns its
        /// path.
        /// </summary>
        private void PrintCertificate(bool isDay, string pupilName, string className, string date)
        {
            if(IsBusy)return;
            IsBusy = true;
            ((ICreateCertificate)_printReport).CreateCertificate(isDay, pupilName, className, date, _certificateGenerator , xpsD =>
            {
                var documentPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
              "tempBrarivanCertXPSDocument.xps");

                // Deleting first means each print gets a new package rather than reopening the
                // previous file.
                if (File.Exists(documentPath)) File.Delete(documentPath);

                var xpsDoc = new System.Windows.Xps.Packaging.XpsDocument(documentPath, FileAccess.ReadWrite);
                var xpsDocWriter = System.Windows.Xps.Packaging.XpsDocument.CreateXpsDocumentWriter(xpsDoc);
                xpsDocWriter.Write(xpsD);
                var doc = xpsD.Pages[0];
                xpsDoc.Close();
                return documentPath;
            }
        );
            IsBusy = false;
        }

        /// <summary>
        /// Routes by message.From, and each branch casts to the one payload type that sender uses.
        /// A failed cast returns from the whole method. Unlisted values are ignored, so a
        /// Tuple&lt;int,bool&gt; of (1, true) from ISettingsViewModel raises OnTopChangedHandler
        /// with true, while (2, true) does nothing.
        /// </summary>
        public void Receive<T>(IMessage<T> message)
        {

            // Only a true value counts as a successful login. After it, both this view model and
            // the extended one re-announce IsFreeVersion.
            if (message.From == typeof(ILoginViewModel))
            {
                var m = message as ViewModelMessage<bool>;
                if(m == null)return;
                if (m.Value)
                {
                    OnLoginSuccess();
                    UpgradeToSchoolPropertyChanged();
                    ExtendedViewModel.UpgradeToSchoolPropertyChanged();
                }

                
            }

            if (message.From == typeof(IReportViewModel))
            {
                // The tuple maps in order to isDay, pupil name, class name and date for
                // PrintCertificate.
                var m = message as ViewModelMessage<Tuple<bool, string, string, string>>;
                if(m == null)return;
                PrintCertificate(m.Value.Item1, m.Value.Item2, m.Value.Item3, m.Value.Item4);
            }

            if (message.From == typeof(Interfaces.ExpandedWindowInterfaces.IExtendedCompositeViewModel))
            {
                var m = message as ViewModelMessage<int>;
                if(m == null)return;
                switch (m.Value)
                {
                    case 0:
                        OnRestoreUpTrafficLightSelected();
                        break;
                    case 1:
                        ShowSaveChangesMessage = true;
                        break;
                }
            }

            if (message.From == typeof(IStudentViewModel))
            {
                var m = message as ViewModelMessage<Tuple<Behaviour, BehaviourCategory>>;
                if(m == null)return;
                OnBehaviourRegistered(m.Value.Item1, m.Value.Item2);
            }

            if (message.From == typeof(IPasswordManageViewModel) || message.From == typeof(ISettingsViewModel))
            {
                var m = message as ViewModelMessage<Tuple<int, bool>>;
                if(m == null)return;
                switch (m.Value.Item1)
                {
                    case 0:
                        OnChangePassword();
                        break;
                    case 1:
                        OnOnTopChanged(m.Value.Item2);
                        break;

                }
            }
        }

        /// <summary>
        /// Handles the sync requests that need awaiting. Student and extended view models use the
        /// same 0/1/2 codes, except that 0 resets sync for students but starts a non-refresh sync
        /// for the extended view.
        /// </summary>
        public async Task ReceiveAsync<T>(IMessage<T> message)
        {
            if (message.From == typeof(IStudentViewModel))
            {
                var m = message as ViewModelMessage<int>;
                if(m == null)return;
                switch (m.Value)
                {
                    case 0:
                        _syncManager.ResetSync();
                        break;
                    case 1:
                        await _syncManager.SyncNowAsync();
                        break;
                    case 2:
                        _syncManager.SetThirtySecondTimer();
                        break;
                }
            }

            // Any message from IAdminViewModel triggers an immediate sync; its payload is not
            // read.
            if (message.From == typeof(IAdminViewModel))
            {
                await _syncManager.SyncNowAsync();
            }

            if (message.From == typeof(Interfaces.ExpandedWindowInterfaces.IExtendedCompositeViewModel))
            {
                
                var m = message as ViewModelMessage<int>;
                if(m == null)return;
                switch (m.Value)
                {
                    case 0:
                        StartSync(false);
                        break;
                    case 1:
                        await _syncManager.SyncNowAsync();
                        break;
                    case 2:
                        _syncManager.SetThirtySecondTimer();
                        break;
                }
            }
        }


        /// <summary>
        /// Passes straight through to the authenticator.
        /// </summary>
        public bool GetApplicationStatus()
        {
            return _authenticate.GetApplicationStatus();
        }

        /// <summary>
        /// Tells bindings to re-read the inherited IsFreeVersion, for example after an upgrade.
        /// </summary>
        public void UpgradeToSchoolPropertyChanged()
        {
            OnPropertyChanged(nameof(IsFreeVersion));
        }

        /// <summary>
        /// Must be called before a certificate is requested, or PrintCertificate hands
        /// CreateCertificate a null generator.
        /// </summary>
        public void XpsCertificateGenerator(Func<bool, string, string, string, FixedDocument> certificateGenerator )
        {
            _certificateGenerator = certificateGenerator;
        }
    }
}
