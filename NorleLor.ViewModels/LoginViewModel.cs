/*
 * Runs the login screen and its related dialogs: signing in, registering a free user, changing or
 * resetting a password, upgrading a free install to a school account, and the start-with-Windows
 * option. Each command is built in the constructor and bound to a handler. The view passes the
 * handler a PasswordBox, or a StackPanel holding named PasswordBoxes, because the passwords are
 * only read as SecureString at the moment of use. Handlers validate the input, call the injected
 * credential manager and authenticator, and report problems through Error or UpgradeError. Success
 * and failure go out through SendResult as a message to the primary composite view model. IsBusy
 * guards most handlers against overlapping runs, and LoggedInUserId is set only after a successful
 * login, creation or upgrade.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.CustomEventArgs;
using NorleLor.ViewModels.ItemViewModels;
using DelegateCommand;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.VMMessage;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Logic.Logging.Interfaces;

namespace NorleLor.ViewModels
{
    /// <summary>
    /// The view model that handles login and creating a new user.
    /// </summary>
    public class LoginViewModel : BaseViewModel, ILoginViewModel
    {
        #region Fields

        private const string START_ON_WINDOWS_KEY = "StartUpOnLogin";
        private const string FIRST_TIME_RUN_KEY = "FirstTimeRun";
        /// <summary>
        /// Shared text for the online login path and the upgrade path when the authenticator
        /// accepts the credentials but the credential manager returns no user id.
        /// </summary>
        private const string ACCOUNT_EXPIRED_ERROR = "Either your account has expired if you're an external user; or, you need to be assigned a Teacher role to access the Interactive Whiteboard App.";
        private IGetClasses _getClasses;
        private ISend _sendMessage;
        /// <summary>
        /// Besides ILoginUser, this object is cast at runtime to IResetPassword and ICreateUser, so
        /// the injected instance must implement all three or those casts throw
        /// InvalidCastException.
        /// </summary>
        private ILoginUser _credentialManager;
        private IEditBehaviour _editBehaviours;
        /// <summary>
        /// Also cast to IHttpVerbs for the two connectivity checks made before any remote
        /// authentication.
        /// </summary>
        private IAuthenticate _authenticate;
        private IUserLoginLogging _logging;
        /// <summary>
        /// Filled by GetQuestionsAsync and read by OnResetUserPassword, so questions must be loaded
        /// before a reset is attempted; its order matches the Questions view models built from it.
        /// </summary>
        private IEnumerable<PasswordQuestion> _passwordQuestions;
        private bool _showPasswordChanged;
        private bool _showPasswordReset;
        /// <summary>
        /// Used by two flows: in the reset flow it mirrors the stored questions so answers can be
        /// entered, and in the registration flow it holds the question and answer the new user
        /// types.
        /// </summary>
        private IEnumerable<QuestionsItemViewModel> _questions;
        private bool _firstTimeUser;
        private bool _showNewUserMenu;
        private bool _showCreateUser;
        private bool _showLoginUser;
        private string _userName;
        private string _emailAddress;
        private string _school;
        private string _upgradeUserName;
        private string _error;
        private string _upgradeError;
        private bool _startOnLogin;
        private bool _dontStartOnLogin;
        private ICommand _okayPasswordResetCommand;
        private ICommand _okayPasswordChangedCommand;
        private ICommand _createQuestionsCommand;
        private ICommand _createUserCommand;
        private ICommand _hasForgotPasswordCommand;
        private ICommand _resetUserPasswordCommand;
        private ICommand _loginUserCommand;
        private ICommand _changeUserPasswordCommand;
        private ICommand _showUpgradeToSchoolCommand;
        private ICommand _upgradeToSchoolsCommand;
        private ICommand _showFreeRegisterCommand;
        private ICommand _goBackToNewUserCommand;
        /// <summary>
        /// Holds the first user name found in local storage, set by SetLoginUser. A pro login whose
        /// name matches it case-insensitively may complete offline against local data.
        /// </summary>
        private string _lastCreatedUserName = string.Empty;

        #endregion//Fields

        #region Properties

        /// <summary>
        /// Gets showing the user that their password has been changed.
        /// </summary>
        public bool ShowPasswordChanged
        {
            get
            {
                return _showPasswordChanged;
            }
            private set
            {
                // Skipping unchanged values keeps PropertyChanged from firing when the value is
                // the same; the other setters here follow the same pattern.
                if (_showPasswordChanged == value) { return; }
                _showPasswordChanged = value;
                OnPropertyChanged("ShowPasswordChanged");
            }
        }

        /// <summary>
        /// Gets the show password reset
        /// </summary>
        public bool ShowPasswordReset
        {
            get
            {
                return _showPasswordReset;
            }
            private set
            {
                if (_showPasswordReset == value) { return; }
                _showPasswordReset = value;
                OnPropertyChanged("ShowPasswordReset");
            }
        }
        
        /// <summary>
        /// Gets the view models for retrieving password questions.
        /// </summary>
        public IEnumerable<QuestionsItemViewModel> Questions
        {
            get
            {
                return _questions;
            }
            private set
            {
                // Equals compares the sequences by reference, so assigning any new list always
                // raises a notification, even when it has the same contents.
                if (Equals(_questions, value)) { return; }
                _questions = value;
                OnPropertyChanged("Questions");
            }
        }

        /// <summary>
        /// Gets or sets setting the user to their first time use.
        /// </summary>
        public bool FirstTimeUser
        {
            get
            {
                return _firstTimeUser;
            }
            set
            {
                if (_firstTimeUser == value) return;
                _firstTimeUser = value;
                OnPropertyChanged("FirstTimeUser");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show the new user menu.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public bool ShowNewUserMenu
        {
            get
            {
                return _showNewUserMenu;
            }
            set
            {
                if (_showNewUserMenu == value) { return; }
                _showNewUserMenu = value;
                OnPropertyChanged("ShowNewUserMenu");
            }
        }

        /// <summary>
        /// Shows the registration panel. OnShowRegisterFreeUser sets it true only while
        /// FirstTimeUser is true; otherwise the user goes to the login panel.
        /// </summary>
        public bool ShowCreateUser
        {
            get
            {
                return _showCreateUser;
            }
            set
            {
                if (_showCreateUser == value) { return; }
                _showCreateUser = value;
                OnPropertyChanged("ShowCreateUser");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show the user the login user menu.
        /// </summary>
        // ReSharper disable once UnusedMember.Global
        public bool ShowLoginUser
        {
            get
            {
                return _showLoginUser;
            }
            set
            {
                if (_showLoginUser == value) { return; }
                _showLoginUser = value;
                OnPropertyChanged("ShowLoginUser");
            }
        }

        /// <summary>
        /// Gets or sets user name.
        /// </summary>
        public string UserName
        {
            get
            {
                return _userName;
            }
            set
            {
                // The comparison is ordinal, so a change in case only, such as "Ann" to "ann",
                // still counts as a change and notifies.
                if (string.Equals(_userName, value, StringComparison.Ordinal)) { return; }
                _userName = value;
                OnPropertyChanged("UserName");
            }
        }

        /// <summary>
        /// Gets or sets user e-mail address.
        /// </summary>
        public string EmailAddress
        {
            get
            {
                return _emailAddress;
            }
            set
            {
                if (string.Equals(_emailAddress, value, StringComparison.Ordinal)) { return; }
                _emailAddress = value;
                OnPropertyChanged("EmailAddress");
            }
        }

        /// <summary>
        /// Required by OnCreateUser, which rejects a blank or whitespace value and passes the text
        /// on to CreateUserAsync.
        /// </summary>
        public string School
        {
            get
            {
                return _school;
            }
            set
            {
                if (string.Equals(_school, value, StringComparison.Ordinal)) { return; }
                _school = value;
                OnPropertyChanged("School");
            }
        }

        /// <summary>
        /// Gets or sets upgrade user name
        /// </summary>
        public string UpgradeUserName
        {
            get
            {
                return _upgradeUserName;
            }
            // OnUpgrade pre-fills this with a placeholder address each time the dialog opens.
            // After a successful upgrade it is copied into UserName.
            set
            {
                if (string.Equals(_upgradeUserName, value, StringComparison.Ordinal)) { return; }
                _upgradeUserName = value;
                OnPropertyChanged("UpgradeUserName");
            }
        }

        /// <summary>
        /// Gets or sets a value indicating If there is an error create the error text to be shown to the user.
        /// </summary>
        public string Error
        {
            get
            {
                return _error;
            }
            set
            {
                if (string.Equals(_error, value, StringComparison.Ordinal)) { return; }
                _error = value;
                OnPropertyChanged("Error");
            }
        }

        /// <summary>
        /// Gets If there is an error create the error text to be shown to the user.
        /// </summary>
        public string UpgradeError
        {
            get
            {
                return _upgradeError;
            }
            // Kept apart from Error so the upgrade dialog shows its own progress and failure text.
            // The same property carries both "in progress" messages and errors.
            set
            {
                if (string.Equals(_upgradeError, value, StringComparison.Ordinal)) { return; }
                _upgradeError = value;
                OnPropertyChanged("UpgradeError");
            }
        }

        /// <summary>
        /// Gets or sets A value indicating whether start on login.
        /// </summary>
        public bool StartOnLogin
        {
            get
            {
                return _startOnLogin;
            }
            // Unlike the other flags, this setter writes to the registry through SetStartOnLogin
            // whenever the value changes.
            set
            {
                if (_startOnLogin == value) return;

                _startOnLogin = value;

                OnPropertyChanged("StartOnLogin");

                // The registry write happens after the notification. GetStartOnLogin assigns the
                // backing field directly, so loading the current state never writes back.
                SetStartOnLogin(_startOnLogin);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether don't start on login.
        /// </summary>
        public bool DontStartOnLogin
        {
            get
            {
                return _dontStartOnLogin;
            }
            // Only stores the value and notifies; the setter does not touch the registry. The
            // value is tied to StartOnLogin only in GetStartOnLogin, which sets it to the opposite
            // of StartOnLogin.
            set
            {
                if (_dontStartOnLogin == value) { return; }
                _dontStartOnLogin = value;
                OnPropertyChanged("DontStartOnLogin");
            }
        }



        #endregion//Properties

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="LoginViewModel"/> class.
        /// </summary>
        /// <param name="loginUser">The login user.</param>
        /// <param name="getClasses">The create classes for first time user.</param>
        public LoginViewModel(ILoginUser loginUser, IGetClasses getClasses, IEditBehaviour editBehaviour, IAuthenticate authenticate, IUserLoginLogging userLogging)
        {
            // The dependencies are stored first because command handlers may run as soon as the
            // view binds the commands below.
            _credentialManager = loginUser;
            _getClasses = getClasses;
            _editBehaviours = editBehaviour;
            _authenticate = authenticate;
            _logging = userLogging;
            // Each Command wraps a handler; handlers taking an object get the command parameter
            // supplied by the view, such as a PasswordBox or a StackPanel.
            CreateUserCommand = new Command(OnCreateUser);
            HasForgotPasswordCommand = new Command(OnHasForgotPassword);
            ResetUserPassword = new Command(OnResetUserPassword);
            LoginUserCommand = new Command(OnLoginUser);
            ChangeUserPasswordCommand = new Command(OnChangeUserPassword);
            OkayPasswordChangedCommand = new Command(OnOkayPasswordChanged);
            OkayPasswordResetCommand = new Command(OnOkayPasswordReset);
            ShowUpgradeToSchoolCommand = new Command(OnUpgrade);
            UpgradeToSchoolsCommand = new Command(OnUpradeToSchool);
            ShowFreeRegisterCommand = new Command(OnShowRegisterFreeUser);
            GoBackToNewUserCommand = new Command(OnGoBackFromRegister);
            // The message centre comes from a factory, not from the constructor parameters.
            // SendResult and SendFirstTimeUserMessage send through it.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
        }

        #endregion//Constructor

        #region Commands

        /// <summary>
        /// Gets the command used to close the password reset dialog and log the user in.
        /// </summary>
        public ICommand OkayPasswordResetCommand
        {
            get
            {
                return _okayPasswordResetCommand;
            }
            // Setters on the command properties are private; the constructor is the only place in
            // this class that assigns them.
            private set
            {
                if (Equals(_okayPasswordResetCommand, value)) { return; }
                _okayPasswordResetCommand = value;
                OnPropertyChanged("OkayPasswordResetCommand");
            }
        }


        /// <summary>
        /// Gets The command used for when the user wishes to close the password change dialog.
        /// </summary>
        public ICommand OkayPasswordChangedCommand
        {
            get
            {
                return _okayPasswordChangedCommand;
            }
            private set
            {
                if (Equals(_okayPasswordChangedCommand, value)) { return; }
                _okayPasswordChangedCommand = value;
                OnPropertyChanged("OkayPasswordChangedCommand");
            }
        }

        /// <summary>
        /// Gets the create questions command.
        /// </summary>
        public ICommand CreateQuestionsCommand
        {
            get
            {
                return _createQuestionsCommand;
            }
            private set
            {
                if (Equals(_createQuestionsCommand, value)) { return; }
                _createQuestionsCommand = value;
                OnPropertyChanged("CreateQuestionsCommand");
            }
        }

        /// <summary>
        /// Gets The command used to create a new user
        /// </summary>
        public ICommand CreateUserCommand
        {
            get
            {
                return _createUserCommand;
            }
            private set
            {
                if (Equals(_createUserCommand, value)) { return; }
                _createUserCommand = value;
                OnPropertyChanged("CreateUserCommand");
            }
        }

        /// <summary>
        /// Gets The command should the user require help with remembering their password.
        /// </summary>
        public ICommand HasForgotPasswordCommand
        {
            get
            {
                return _hasForgotPasswordCommand;
            }
            private set
            {
                if (Equals(_hasForgotPasswordCommand, value)) { return; }
                _hasForgotPasswordCommand = value;
                OnPropertyChanged("HasForgotPasswordCommand");
            }
        }

        /// <summary>
        /// Gets  The command used to reset the users password, if and only if they answer one of the questions correctly.
        /// </summary>
        public ICommand ResetUserPassword
        {
            get
            {
                return _resetUserPasswordCommand;
            }
            private set
            {
                if (Equals(_resetUserPasswordCommand, value)) { return; }
                _resetUserPasswordCommand = value;
                OnPropertyChanged("ResetUserPassword");
            }
        }


        /// <summary>
        /// Gets The command to login the user.
        /// </summary>
        public ICommand LoginUserCommand
        {
            get
            {
                return _loginUserCommand;
            }
            private set
            {
                if (Equals(_loginUserCommand, value)) { return; }
                _loginUserCommand = value;
                OnPropertyChanged("LoginUserCommand");
            }
        }

        /// <summary>
        /// Gets The command to change the users password.
        /// </summary>
        public ICommand ChangeUserPasswordCommand
        {
            get
            {
                return _changeUserPasswordCommand;
            }
            private set
            {
                if (Equals(_changeUserPasswordCommand, value)) { return; }
                _changeUserPasswordCommand = value;
                OnPropertyChanged("ChangeUserPasswordCommand");
            }
        }

        /// <summary>
        /// Gets The command showing the user the Upgrade to School dialog...
        /// </summary>
        public ICommand ShowUpgradeToSchoolCommand
        {
            get
            {
                return _showUpgradeToSchoolCommand;
            }
            private set
            {
                if (Equals(_showUpgradeToSchoolCommand, value)) { return; }
                _showUpgradeToSchoolCommand = value;
                OnPropertyChanged("ShowUpgradeToSchoolCommand");
            }
        }

        /// <summary>
        /// Gets The command to upgrade the user to the School version!
        /// </summary>
        public ICommand UpgradeToSchoolsCommand
        {
            get
            {
                return _upgradeToSchoolsCommand;
            }
            private set
            {
                if (Equals(_upgradeToSchoolsCommand, value)) { return; }
                _upgradeToSchoolsCommand = value;
                OnPropertyChanged("UpgradeToSchoolsCommand");
            }
        }

        /// <summary>
        /// Gets The command that shows the Register a new Free User dialog.
        /// </summary>
        public ICommand ShowFreeRegisterCommand
        {
            get
            {
                return _showFreeRegisterCommand;
            }
            private set
            {
                if (Equals(_showFreeRegisterCommand, value)) { return; }
                _showFreeRegisterCommand = value;
                OnPropertyChanged("ShowFreeRegisterCommand");
            }
        }

        /// <summary>
        /// Gets The command that goes back to the new user menu.
        /// </summary>
        public ICommand GoBackToNewUserCommand
        {
            get
            {
                return _goBackToNewUserCommand;
            }
            private set
            {
                if (Equals(_goBackToNewUserCommand, value)) { return; }
                _goBackToNewUserCommand = value;
                OnPropertyChanged("GoBackToNewUserCommand");
            }
        }

        #endregion//Commands

        #region Command Methods

        /// <summary>
        /// Changes the user password.
        /// </summary>
        /// <param name="passwordBoxStack">The password selection.</param>
        private async void OnChangeUserPassword(object passwordBoxStack)
        {
            // A password can only be changed for a logged-in user; with no LoggedInUserId the
            // command does nothing and shows no error.
            if (string.IsNullOrEmpty(LoggedInUserId)) { return; }
            if (IsBusy) { return; }
            ClearError();
            // The view passes the panel holding the three boxes. They are found by name, so
            // renaming them in the XAML makes the handler return silently.
            var boxes = passwordBoxStack as StackPanel;

            if (boxes == null) { return; }

            var currentPasswordBox = boxes.FindName("CurrentPasswordBox") as PasswordBox;
            var passWordBox = boxes.FindName("CreateUserPasswordBox") as PasswordBox;
            var confirmPasswordBox = boxes.FindName("ConfirmCreateUserPasswordBox") as PasswordBox;
            if (currentPasswordBox == null || passWordBox == null || confirmPasswordBox == null) { return; }
            // The checks run in order: current password present, both new fields present, then the
            // two new entries match. Only the first failing check is reported.
            if (currentPasswordBox.SecurePassword.Length == 0)
            {
                SetError("Please enter your current password.");
                return;
            }
            if (passWordBox.SecurePassword.Length == 0 || confirmPasswordBox.SecurePassword.Length == 0)
            {
                SetError("Please enter a new password, and enter it again in the confirmation box.");
                return;
            }
            // Compares the two SecureStrings through the IsEqualTo extension used for every
            // password comparison in this class, so the passwords never become plain strings here.
            if (!passWordBox.SecurePassword.IsEqualTo(confirmPasswordBox.SecurePassword))
            {
                SetError("The new password and confirmation password do not match.");
                return;
            }
            if (IsBusy) { return; }
            IsBusy = true;
            // The credential manager decides whether the current password is right and whether the
            // new one is acceptable; a false result covers both cases.
            if (await ((IResetPassword)_credentialManager).ChangePasswordAsync(LoggedInUserId, currentPasswordBox.SecurePassword, passWordBox.SecurePassword))
            {
                // Opens the "password changed" dialog; OnOkayPasswordChanged closes it and raises
                // ChangePasswordSuccessfulHandler.
                ShowPasswordChanged = true;
            }
            else
            {
                SetError("There appears to be a problem with changing the password. It may be the length of your new password. (Minimum of 3 characters)");
            }
            // IsBusy is cleared on both outcomes so the user can retry after an error.
            IsBusy = false;
        }


        /// <summary>
        /// Raises the <see cref="E:OkayPasswordChanged" /> event.
        /// </summary>
        private void OnOkayPasswordChanged()
        {
            // The dialog is hidden before the event is raised, so subscribers see the final state.
            ShowPasswordChanged = false;
            OnPasswordChanged();
        }

        /// <summary>
        /// Raises the <see cref="E:OkayPasswordReset" /> event.
        /// </summary>
        /// <param name="passwordBox">The password selection.</param>
        private void OnOkayPasswordReset(object passwordBox)
        {
            // After a reset, the same PasswordBox that holds the new password is passed straight
            // to OnLoginUser, which signs the user in with it.
            var pwdBox = passwordBox as PasswordBox;

            if (pwdBox == null) { return; }
            ShowPasswordReset = false;
            OnLoginUser(pwdBox);
        }

        /// <summary>
        /// Logs the user in.
        /// </summary>
        /// <param name="passwordBox">The password object selected.</param>
        private async void OnLoginUser(object passwordBox)
        {
            ClearError();

            // With no user name there is nothing to log in; the command returns without showing an
            // error.
            if (string.IsNullOrEmpty(UserName)) { return; }

            if (IsBusy) { return; }

            var pwdBox = passwordBox as PasswordBox;
            if (pwdBox == null) { return; }
            ClearError();
            // An empty password is rejected before IsBusy is set, so the form stays usable.
            if (pwdBox.SecurePassword.Length == 0)
            {
                SetError("Please enter your password.");
                return;
            }
            IsBusy = true;
            // True only on the first branch, a full online login under a name not already stored.
            // It becomes the refresh flag passed to OnLoginPro so remote data is downloaded again.
            var refreshAllData = false;
            string result;
            if (!IsFreeVersion && _lastCreatedUserName.ToLower() != UserName.ToLower())
            {
                SetError("Logging in...");
                // The login service is checked before the general server connection so the message
                // can say which one is unreachable.
                if (!await ((IHttpVerbs)_authenticate).HasLoginServiceConnctionAsync())
                {
                    SetError("It is not possible to connect to the login service. Please contact your technical support if you keep seeing this message as it's possible the service URLs need to be white listed.");
                    IsBusy = false;
                    SendResult(false);
                    return;
                }
                if (!await ((IHttpVerbs)_authenticate).HasConnectionAsync())
                {
                    SetError("It was not possible to connect to the server. Either there is an issue with your connection to the internet or the web service URLs need to be white listed.");
                    IsBusy = false;
                    SendResult(false);
                    return;
                }
                // Remote authentication must succeed before the local credential manager is asked
                // for a user id; a failure stops the login here.
                if (!await _authenticate.AuthenticateAsync(UserName, pwdBox.SecurePassword))
                {
                    SetError("There was a problem logging in. Please check your e-mail address and password and that you have an internet connection; then try again.");
                    IsBusy = false;
                    SendResult(false);
                    return;
                }

                refreshAllData = true;
                // IsFreeVersion is false on this branch, so the credential manager is asked for a
                // pro login.
                result = await _credentialManager.LoginUserAsync(UserName, pwdBox.SecurePassword, IsFreeVersion);

                SetError("");

                // An empty id after remote authentication succeeded means the account itself was
                // refused locally, reported with ACCOUNT_EXPIRED_ERROR.
                if (string.IsNullOrEmpty(result.Trim()))
                {
                    SetError(ACCOUNT_EXPIRED_ERROR);
                    IsBusy = false;
                    SendResult(false);
                    return;
                }
            }
            else if (!IsFreeVersion)
            {
                SetError("Logging in...");
                // use remote to login
                var result1 = await ((IHttpVerbs)_authenticate).HasLoginServiceConnctionAsync();
                if (result1)
                {
                    result1 = await ((IHttpVerbs)_authenticate).HasConnectionAsync();
                }
                if (result1)
                {
                    // Remote authentication runs only when both checks passed; if either failed,
                    // this is skipped and the login goes on offline.
                    var loginResult = await _authenticate.AuthenticateAsync(UserName.Trim(), pwdBox.SecurePassword);

                    SetError("");
                    if (!loginResult)
                    {
                        SetError("There was a problem logging in. Please check your e-mail address and password; then try again.");
                        IsBusy = false;
                        SendResult(false);
                        return;
                    }
                }
                // Runs whether or not the remote check happened, so an offline pro login relies on
                // credentials already stored on this machine.
                result = await _credentialManager.LoginUserAsync(UserName.Trim(), pwdBox.SecurePassword, false);

                // Here an empty id means no stored user matches, hence the offline message.
                if (string.IsNullOrEmpty(result.Trim()))
                {
                    SetError("There was a problem logging in. There's no user information stored on your local system for an offline login. If you keep seeing this message, please contact your technical support.");
                    IsBusy = false;
                    SendResult(false);
                    return;
                }

            }
            else
            {
                // The free version never contacts the remote services; the result comes only from
                // local storage.
                result = await _credentialManager.LoginUserAsync(UserName.Trim(), pwdBox.SecurePassword, IsFreeVersion);
            }

            IsBusy = false;
            // On both pro paths an empty id has already returned above, so this check is mainly
            // reached on the free path, where an empty id means wrong name or password.
            if (string.IsNullOrEmpty(result))
            {
                if (!IsFreeVersion)
                {
                    SetError("There was a problem logging in. Please check your password and try again.");
                }
                else
                {
                    SetError("There was a problem logging in. Please check your e-mail address and password; then try again.");
                }
                SendResult(false);
            }
            else
            {
                // LoggedInUserId is set before the follow-up steps, which use it
                // (SetIsFirstTimeUserToFalseAsync reads it).
                LoggedInUserId = result;
                if (IsFreeVersion)
                {
                    // A free login goes through the first-time classes check; a pro login instead
                    // sets up access tokens, logs the login and raises LoginProHandler.
                    await SendFirstTimeUserMessage();
                }
                else
                {
                    await _authenticate.SetupAccessTokensAsync();
                    await _logging.LogUserLoginPremium(UserName);
                    OnLoginPro(refreshAllData);
                }
                // The success message is sent only after the follow-up steps above have finished.
                SendResult(true);
            }
        }

        /// <summary>
        /// Method to get the questions or to send the user to the online forgot password page.
        /// </summary>
        private async void OnHasForgotPassword()
        {
            ClearError();
            // Pro users are sent to the web page through the shell's default browser and no
            // questions are loaded; the free version resets locally with security questions.
            if (!IsFreeVersion)
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("https://identity-server.example/account/ForgotPassword") { UseShellExecute = true });
                return;
            }
            if (string.IsNullOrWhiteSpace(UserName)) { return; }
            // An unknown user name ends the flow silently, without an error message.
            if (IsBusy) { return; }
            IsBusy = true;
            var exist = await _credentialManager.DoesUserExist(UserName);
            // IsBusy is cleared before GetQuestionsAsync because that method returns early while
            // IsBusy is true.
            IsBusy = false;
            if (!exist) { return; }
            await GetQuestionsAsync();
            // ForgotPasswordHandler is raised only after Questions has been filled, so the view
            // can show the questions straight away.
            OnForgotPassword();
        }

        /// <summary>
        /// Resets the users password.
        /// </summary>
        /// <param name="passwordBoxStack">The password selection.</param>
        private async void OnResetUserPassword(object passwordBoxStack)
        {
            if (IsBusy) { return; }
            var boxes = passwordBoxStack as StackPanel;
            ClearError();
            if (boxes == null) { return; }
            var passWordBox = boxes.FindName("CreateUserPasswordBox") as PasswordBox;
            var confirmPasswordBox = boxes.FindName("ConfirmCreateUserPasswordBox") as PasswordBox;

            if (passWordBox == null || confirmPasswordBox == null) { return; }

            // The match check comes before the empty check; two empty boxes are equal and are then
            // caught by the length test below.
            if (!passWordBox.SecurePassword.IsEqualTo(confirmPasswordBox.SecurePassword))
            {
                SetError("The password and confirmation password do not match.");
                return;
            }

            if (passWordBox.SecurePassword.Length == 0)
            {
                SetError("Please enter a password to reset your old password to.");
                return;
            }

            if (IsBusy) { return; }
            IsBusy = true;

            // Answers are taken in Questions order, which matches _passwordQuestions because
            // GetQuestionsAsync builds one view model per stored question in sequence.
            var answers = Questions.Select(q => q.Answer).ToArray();
            // The result is a pair: Item2 says whether the answers pass, and Item1 may name a
            // question. Only Item2 true with Item1 null lets the reset go ahead.
            var result = ((IResetPassword)_credentialManager).CheckAnswers(_passwordQuestions.ToArray(), answers);

            IsBusy = false;
            if (!result.Item2)
            {
                SetError(
                    "The answer(s) you have given are incorrect. Please note: you only need to answer one question correctly.");
                return;
            }

            // When the check passes but still returns a question, that question's answer box is
            // emptied by matching Id, and the reset stops with a message.
            if (result.Item2 && result.Item1 != null)
            {
                // This is a cleanup operation. Somehow the answer was wrong, therfore clear the answer of the id.
                var clearAnswer = Questions.FirstOrDefault(q => q.Id == result.Item1.Id);

                if (clearAnswer != null) { clearAnswer.Answer = string.Empty; }

                SetError("One or more of the answers to your questions is incorrect. Please note: you only need to answer one question correctly.");

                return;
            }

            IsBusy = true;

            // The reset is keyed by UserName, the name used to load the questions; changing
            // UserName in between would target a different account.
            var success = await ((IResetPassword)_credentialManager).ResetPasswordAsync(passWordBox.SecurePassword, UserName);

            IsBusy = false;

            if (success)
            {
                // Opens the "password reset" dialog; its OK command logs the user in with the new
                // password.
                ShowPasswordReset = true;
            }
            else
            {
                SetError("There was a problem resetting the password, it maybe the length of the new password. (Minimum of 3 characters)");
            }
        }

        /// <summary>
        /// Gets all the questions used to reset the users password.
        /// </summary>
        /// <returns>Task.</returns>
        private async Task GetQuestionsAsync()
        {
            ClearError();
            // Needs a user name to look up questions and does nothing while another operation is
            // running.
            if (string.IsNullOrWhiteSpace(UserName)) { return; }
            if (IsBusy) { return; }
            IsBusy = true;
            var passwordQuestions = await ((IResetPassword)_credentialManager).GetQuestionsAsync(UserName);
            _passwordQuestions = passwordQuestions;
            var questions = new List<QuestionsItemViewModel>();
            foreach (var passWordQuestion in _passwordQuestions)
            {
                // The Id is copied so OnResetUserPassword can find this view model again from the
                // question id in the check result.
                questions.Add(new QuestionsItemViewModel { Id = passWordQuestion.Id, Question = passWordQuestion.Question });
            }

            // Assigning a new list always raises the Questions notification, so the view rebinds
            // to the fetched questions.
            Questions = questions;
            IsBusy = false;
        }

        /// <summary>
        /// Raises the <see cref="E:CreateUser" /> event.
        /// </summary>
        /// <param name="passwordBoxStack">The password stack panel.</param>
        private async void OnCreateUser(object passwordBoxStack)
        {

            // Validation runs in a fixed order — name, email, school, email format, question text,
            // answer text, then the password boxes — and stops at the first problem, showing one
            // message.
            if (IsBusy) { return; }

            if (string.IsNullOrWhiteSpace(UserName))
            {
                SetError("Please provide a user name...");
                return;
            }
            // This test only catches null or empty; a whitespace-only address passes here and is
            // then rejected by the EmailAddressAttribute format check.
            if (string.IsNullOrEmpty(EmailAddress))
            {
                SetError("Please provide an email address...");
                return;
            }
            if (string.IsNullOrWhiteSpace(School))
            {
                SetError("Please enter the name of your school.");
                return;
            }
            if (!new EmailAddressAttribute().IsValid(EmailAddress))
            {
                SetError("The email address entered is not a valid email address.");
                return;
            }

            // Questions is null until OnShowRegisterFreeUser seeds it, so registering without that
            // step is refused here.
            if (Questions == null)
            {
                SetError("One or more of the questions is empty, please add some text which can be asked when you forget your password.");
                return;
            }

            var questionsCheck = true;

            // Every question must have text; one blank question fails the whole set.
            foreach (var question in Questions)
            {
                if (string.IsNullOrWhiteSpace(question.Question))
                {
                    questionsCheck = false;
                    break;
                }
            }

            if (!questionsCheck)
            {
                SetError("Your question is empty, please add some text which can be asked if you forget your password.");
                return;
            }

            var answerCheck = true;

            // Likewise, every question needs a non-blank answer.
            foreach (var answer in Questions)
            {
                if (string.IsNullOrWhiteSpace(answer.Answer))
                {
                    answerCheck = false;
                    break;
                }
            }

            if (!answerCheck)
            {
                SetError("Your answer is empty, please add an answer so that it may be checked if you forget your password.");
                return;
            }

            ClearError();

            // The password boxes are read only after all text fields pass, so an error in them is
            // reported first.
            var boxes = passwordBoxStack as StackPanel;
            if (boxes == null) { return; }
            var passWordBox = boxes.FindName("CreateUserPasswordBox") as PasswordBox;
            var confirmPasswordBox = boxes.FindName("ConfirmCreateUserPasswordBox") as PasswordBox;

            if (passWordBox == null || confirmPasswordBox == null) { return; }

            if (passWordBox.SecurePassword.Length == 0)
            {
                SetError("Please enter a password.");
                return;
            }

            if (confirmPasswordBox.SecurePassword.Length == 0)
            {
                SetError("Please enter your password again in the confirmation box.");
                return;
            }

            if (!passWordBox.SecurePassword.IsEqualTo(confirmPasswordBox.SecurePassword))
            {
                SetError("The password and confirmation password do not match.");
                return;
            }

            // Questions and answers are sent as two arrays aligned by index; entry i of one
            // belongs to entry i of the other.
            var questions = Questions.Select(q => q.Question).ToArray();
            var answers = Questions.Select(q => q.Answer).ToArray();

            IsBusy = true;

            // The credential manager is cast to ICreateUser here. An empty or null id back means
            // creation failed, for example because the password is too short.
            var result = await ((ICreateUser)_credentialManager).CreateUserAsync(UserName, EmailAddress, School, passWordBox.SecurePassword, questions, answers);

            IsBusy = false;

            if (string.IsNullOrEmpty(result))
            {
                SetError("There was a problem creating this user, it may be the password is too short. (Minimum of 3 characters)");
                SendResult(false);
                return;
            }
            // After creation the user counts as logged in: the id is stored, the first-time check
            // runs, success is sent, FirstTimeUser is cleared and the login is logged, in that
            // order.
            LoggedInUserId = result;
            await SendFirstTimeUserMessage();
            SendResult(true);
            FirstTimeUser = false;
            await _logging.LogUserLoginFree(UserName);
        }

        /// <summary>
        /// Runs after a free login or a new registration. If no classes and students exist yet, it
        /// tells the extended composite view model (message value true) and marks the user as no
        /// longer first-time; behaviours are then updated in every case.
        /// </summary>
        private async Task SendFirstTimeUserMessage()
        {
            IsBusy = true;

            if (!await _getClasses.GetHasClassesAndStudentsAsync())
            {
                _sendMessage.Send<bool>(new ViewModelMessage<bool>
                {
                    From = typeof(ILoginViewModel),
                    To = typeof(IExtendedCompositeViewModel),
                    Value = true
                });
                // The first-time flag is cleared only when the message was sent, and it needs
                // LoggedInUserId to be set already.
                await _credentialManager.SetIsFirstTimeUserToFalseAsync(LoggedInUserId);
            }
            await _editBehaviours.UpdateBehavioursAsync();
            IsBusy = false;
        }

        /// <summary>
        /// Sends the result.
        /// </summary>
        /// <param name="result">if set to <c>true</c> [result].</param>
        private void SendResult(bool result)
        {
            // Login stays true after a failure, keeping the login view up, and becomes false after
            // a success. The primary composite view model receives the same bool.
            Login = !result;
            _sendMessage.Send<bool>(new ViewModelMessage<bool>
            {
                To = typeof(IPrimaryCompositeViewModel),
                Value = result,
                From = typeof(ILoginViewModel),
            });
        }

        /// <summary>
        /// Called when [upgrade to schools].
        /// </summary>
        /// <param name="passwordBox">The password box.</param>
        private async void OnUpradeToSchool(object passwordBox)
        {
            // Upgrading needs the account name from the upgrade dialog and does nothing while
            // busy.
            if (string.IsNullOrEmpty(UpgradeUserName)) { return; }
            if (IsBusy) { return; }
            UpgradeError = string.Empty;
            var pwdBox = passwordBox as PasswordBox;
            if (pwdBox == null) { return; }
            // Check the remote and complete 
            IsBusy = true;
            // UpgradeError doubles as a progress line while the connection checks run.
            UpgradeError = "Upgrading, this may take a moment.";

            if (!await ((IHttpVerbs)_authenticate).HasLoginServiceConnctionAsync())
            {
                UpgradeError = "It's not possible to connect to the login service. If you keep seeing this message, it's possible the service URLs need to be white listed.";
                IsBusy = false;
                // A connection failure also sends a failed login result, which sets Login back to
                // true.
                SendResult(false);
                return;
            }

            if (!await ((IHttpVerbs)_authenticate).HasConnectionAsync())
            {
                UpgradeError = "It's not possible to connect to the Brarivan Lights service. Either there's an issue with your connection to the internet, or the web service URLs need to be white listed.";
                IsBusy = false;
                SendResult(false);
                return;
            }

            // Login
            var result1 = await _authenticate.AuthenticateAsync(UpgradeUserName, pwdBox.SecurePassword);
            UpgradeError = string.Empty;
            // IsBusy is released between the authentication step and the local login; a failed
            // authentication returns without sending a result.
            IsBusy = false;
            if (!result1)
            {
                UpgradeError = "There was a problem upgrading with the given credentials. Please check the email address and password; then try again.";
                return;
            }

            UpgradeError = "Success. Downloading your data from the Brarivan Lights web service; this may take a moment...";

            IsBusy = true;
            // The local login uses pro mode (false) so the account's data is set up as a school
            // account.
            var userId =
                await
                    _credentialManager.LoginUserAsync(UpgradeUserName, pwdBox.SecurePassword, false);

            // A remote account that yields no local id is treated like an expired or unauthorised
            // account.
            if (string.IsNullOrEmpty(userId))
            {
                UpgradeError = ACCOUNT_EXPIRED_ERROR;
                IsBusy = false;
                return;
            }

            await _authenticate.SetupAccessTokensAsync();

            IsBusy = false;
            // Get data
            LoggedInUserId = userId;
            // The application is switched to pro before the panels change and LoginProHandler
            // fires, so subscribers already see pro status.
            SetApplicationAsPro();
            ShowCreateUser = false;
            ShowLoginUser = true;
            UserName = UpgradeUserName;
            UpgradeError = string.Empty;
            OnUpgradeSuccessful();
            // Refresh is always true after an upgrade, so the school account's data is downloaded.
            OnLoginPro(true);
            SendResult(true);
            // Clear runs last and hides all three panels, including the login panel set a few
            // lines above, after the result message has gone out.
            Clear();
        }

        /// <summary>
        /// Called from start up to set the application up.
        /// </summary>
        public void Setup()
        {
            // Only reads or sets up the start-with-Windows registry value; the caller then picks
            // the initial panel with SetHasNoUsers or SetLoginUser.
            GetStartOnLogin();
        }

        /// <summary>
        /// Sets the current view to no users in the database, so shows the New User window on startup.
        /// </summary>
        public void SetHasNoUsers()
        {
            // In the pro version no user name is guessed, because pro sign-in takes an account
            // address, not the Windows account name.
            if (!IsFreeVersion)
            {
                ShowNewUserMenu = true;
                Login = true;
                FirstTimeUser = true;
                return;
            }

            // Characters other than ASCII letters and digits are removed from the Windows account
            // name, e.g. "jo.smith-2" becomes "josmith2".
            var regex = new Regex("[^a-zA-Z0-9]");
            UserName = regex.Replace(Environment.UserName, "");
            ShowNewUserMenu = true;
            Login = true;
            FirstTimeUser = true;
        }

        /// <summary>
        /// Called to show the register free user dialog.
        /// </summary>
        public void OnShowRegisterFreeUser()
        {
            // A user who is not first-time is sent to the login panel instead of registration.
            if (!FirstTimeUser)
            {
                ShowNewUserMenu = false;
                ShowLoginUser = true;
                ShowCreateUser = false;
                return;
            }
            ShowNewUserMenu = false;
            ShowLoginUser = false;
            ShowCreateUser = true;
            // Registration starts with one suggested question and no answer; OnCreateUser requires
            // both question and answer to be filled in.
            Questions = new[] { new QuestionsItemViewModel { Question = "Your first pets name?" } };
        }

        /// <summary>
        /// Called from the register free user going back to the new user dialog.
        /// </summary>
        public void OnGoBackFromRegister()
        {
            // Returns to the new-user menu and hides the other two panels so only one is visible.
            ShowNewUserMenu = true;
            ShowCreateUser = false;
            ShowLoginUser = false;
        }

        /// <summary>
        /// Sets the current view to login user.
        /// </summary>
        public void SetLoginUser()
        {
            // Set the last user name
            _lastCreatedUserName = _credentialManager.GetFirstFoundUserName();

            // An empty name from storage leaves the current UserName unchanged.
            if (!string.IsNullOrEmpty(_lastCreatedUserName))
            {
                UserName = _lastCreatedUserName;
            }


            // The free version opens on the new-user menu and the pro version on the login panel;
            // Clear runs first in both so only one panel is visible.
            if (IsFreeVersion)
            {
                Clear();
                ShowNewUserMenu = true;
            }
            else
            {
                Clear();
                ShowLoginUser = true;
            }
            // Login is set true after the panel is chosen, showing the login view.
            Login = true;
        }

        /// <summary>
        /// Sets the view back to all users hidden, such as going back from other views.
        /// </summary>
        public void Clear()
        {
            // Hides all three login panels but leaves Login, UserName and Error unchanged.
            ShowCreateUser = false;
            ShowLoginUser = false;
            ShowNewUserMenu = false;
        }

        #endregion//Command Methods

        #region Events

        /// <summary>
        /// Occurs when [forgot password handler].
        /// </summary>
        public event EventHandler ForgotPasswordHandler;

        /// <summary>
        /// Occurs when [change password successful handler].
        /// </summary>
        public event EventHandler ChangePasswordSuccessfulHandler;

        /// <summary>
        /// Occurs when [upgrade handler].
        /// </summary>
        public event EventHandler UpgradeHandler;

        /// <summary>
        /// Occurs when [upgrade successful handler].
        /// </summary>
        public event EventHandler UpgradeSuccessfulHandler;


        /// <summary>
        /// Occurs when a pro user has logged in.
        /// </summary>
        public event EventHandler<LoginProEventArgs> LoginProHandler;

        #endregion//Events

        #region Event Methods

        /// <summary>
        /// Raises the <see cref="E:ForgotPassword" /> event.
        /// </summary>
        private void OnForgotPassword()
        {
            // Raised with a null sender; subscribers get no reference to this view model from the
            // event.
            if (ForgotPasswordHandler != null)
            {
                ForgotPasswordHandler(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Changes the successful event method.
        /// </summary>
        private void OnPasswordChanged()
        {
            var pcs = ChangePasswordSuccessfulHandler;
            if (pcs != null)
            {
                pcs(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Shows the upgrade dialog.
        /// </summary>
        private void OnUpgrade()
        {
            // The placeholder overwrites whatever was typed into the upgrade dialog before, every
            // time it is opened.
            UpgradeUserName = "name@school.com";
            var up = UpgradeHandler;
            if (up != null)
            {
                up(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Will notify the binder for the upgraded dialog having succeeded in upgrading.
        /// </summary>
        private void OnUpgradeSuccessful()
        {
            var us = UpgradeSuccessfulHandler;
            if (us != null)
            {
                us(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Logs the in successful.
        /// </summary>
        /// <param name="isRefreshAllData">If the remote data should be reset.</param>
        private void OnLoginPro(bool isRefreshAllData)
        {
            var lngProEvent = LoginProHandler;
            if (lngProEvent != null)
            {
                // Carries the refresh flag: true after a full online login or an upgrade, false
                // when a pro user logs in under the stored name.
                lngProEvent(null, new LoginProEventArgs(isRefreshAllData));
            }
        }

        #endregion//Event Methods

        #region Private Methods

        /// <summary>
        /// Sets the current error to empty.
        /// </summary>
        private void ClearError()
        {
            Error = string.Empty;
        }

        /// <summary>
        /// Sets the error string to an error message.
        /// </summary>
        /// <param name="errorText">The error text.</param>
        private void SetError(string errorText)
        {
            // Also used for progress text such as "Logging in...", so Error is not always an
            // error.
            Error = errorText;
        }

        /// <summary>
        /// Sets starts the application on login.
        /// </summary>
        /// <param name="setting">if set to <c>true</c> [setting].</param>
        private void SetStartOnLogin(bool setting)
        {
            // The startup value is added only if it is missing, but removing it runs whenever
            // setting is false, even if no value exists.
            var currentlySet = GetDoesStartUpKeyExists();
            if (setting && !currentlySet)
            {
                AddApplicationToCurrentUserStartup();
            }
            else if (!setting)
            {
                RemoveApplicationFromCurrentUserStartup();
            }
        }

        /// <summary>
        /// Gets a value indicating whether start on login is checked.
        /// </summary>
        private void GetStartOnLogin()
        {
            // Runs at startup. On a first run, with no startup value and no users yet, the app is
            // registered to start with Windows by default; after that the stored value decides.
            var currentlySet = GetDoesStartUpKeyExists();
            // on by default at the first start; after that it is what the user chose
            if (!currentlySet && !((ICreateUser)_credentialManager).DoUsersExist())
            {
                AddApplicationToCurrentUserStartup();
                // Reads the registry again after writing, so a write that failed silently shows up
                // as false.
                currentlySet = GetDoesStartUpKeyExists();
            }
            // The backing field is set directly so the StartOnLogin setter does not write to the
            // registry again.
            _startOnLogin = currentlySet;
            DontStartOnLogin = !StartOnLogin;
        }

        /// <summary>
        /// Adds the application to current user startup.
        /// </summary>
        public static void AddApplicationToCurrentUserStartup()
        {
            // Opens the current user's Run key for writing. The value is the executable path in
            // quotes, so a path with spaces is read as one command.
            using (var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                // Any exception from writing is caught and ignored; callers can confirm the result
                // only by calling GetDoesStartUpKeyExists again.
                try
                {
                    if (key != null)
                        key.SetValue("BrariVan Lights Application Startup",
                                     "\"" + Environment.ProcessPath + "\"");
                }
                catch
                {
                    
                }
            }
        }

        /// <summary>
        /// Removes the application from current user startup.
        /// </summary>
        public static void RemoveApplicationFromCurrentUserStartup()
        {
            using (var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
            {
                try
                {
                    // With throwOnMissingValue false, deleting a missing value is not an error, so
                    // this is safe to call when the value was never added.
                    if (key != null) key.DeleteValue("BrariVan Lights Application Startup", false);
                }
                catch
                {
                   
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether current application is set for start up.
        /// </summary>
        /// <returns><c>true</c> if [current user has application startup]; otherwise, <c>false</c>.</returns>
        public static bool GetDoesStartUpKeyExists()
        {
            // The Run key is opened read-only; a missing key ends in the final return false.
            using (var key = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false))
            {
                try
                {
                    if (key != null)
                    {
                        // false is passed as the default so a missing value comes back as a bool;
                        // any stored value comes back as a string, which means the entry exists.
                        var value = key.GetValue("BrariVan Lights Application Startup", false);

                        if (value is bool)
                        {
                            return false;
                        }
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
                return false;
            }
        }

        #endregion//Private Methods

        #region Public Methods

        /// <summary>
        /// Sets the application as pro.
        /// </summary>
        public void SetApplicationAsPro()
        {
            // Pro status is held by the authenticator; this view model only forwards the call.
            _authenticate.SetApplicationAsPro();
        }


        /// <summary>
        /// Gets the application status.
        /// </summary>
        /// <returns><c>true</c> if pro; <c>false</c> otherwise.</returns>
        public bool GetApplicationStatus()
        {

            // Returns the authenticator's answer: true for pro, false for free.
            return _authenticate.GetApplicationStatus();
        }

        #endregion//Public Methods

    }
}
