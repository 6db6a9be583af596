/*
 * Shows the time of the last sync and offers two commands that open web pages through the shell.
 * Refresh must be called to load the sync time, which is fetched without being awaited. Changes to
 * StandardOnTop and the reset command in the free version are passed on as messages to the primary
 * composite view model. Both command handlers check the inherited IsFreeVersion flag first.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using DelegateCommand;
using ProjectConstants;
using NorleLor.Logic.SyncTime.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.VMMessage;


namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    public class PasswordManageViewModel : BaseViewModel, IPasswordManageViewModel
    {
        #region Fields

        private readonly ISend _sendMessage;
        private readonly IGetSyncTime _syncTime;
        
        private string _lastSync;

        private bool _standardOnTop;

        private ICommand _resetPasswordCommand;
        private ICommand _viewProfileCommand;

        #endregion

        #region Properties

        public string LastSyncDate
        {
            get
            {
                return _lastSync;
            }
            private set
            {
                if (string.Equals(_lastSync, value, StringComparison.Ordinal))
                    return;

                _lastSync = value;
                OnPropertyChanged("LastSyncDate");
            }
        }

        public bool StandardOnTop
        {
            get
            {
                return _standardOnTop;
            }
            set
            {
                if (_standardOnTop == value)
                    return;

                _standardOnTop = value;
                OnPropertyChanged("StandardOnTop");
                // Every real change sends a pair to the primary composite view model, with 1 first
                // and the new value second; setting the same value sends nothing.
                _sendMessage.Send(new ViewModelMessage<Tuple<int, bool>> { To = typeof(IPrimaryCompositeViewModel), Value = new Tuple<int, bool>(1, value), From = typeof(IPasswordManageViewModel) });
            }
        }
        #endregion

        #region Constructor
        public PasswordManageViewModel(IGetSyncTime syncTime)
        {
            _syncTime = syncTime;
            ResetPasswordCommand = new Command(OnResetPassword);
            ViewProfileCommand = new Command(OnViewProfile);
            _sendMessage = MessageCentreFactory.GetMessageCentre();
        }
        #endregion

        #region Setup
        public void Refresh()
        {
            // Returns at once; LastSyncDate changes later, when the read completes.
            GetLastSyncFireAndForget();
        }
        #endregion

        #region Command Properties
        public ICommand ResetPasswordCommand
        {
            get
            {
                return _resetPasswordCommand;
            }
            private set
            {
                if (Equals(_resetPasswordCommand, value))
                    return;

                _resetPasswordCommand = value;
                OnPropertyChanged("ResetPasswordCommand");
            }
        }

        public ICommand ViewProfileCommand
        {
            get
            {
                return _viewProfileCommand;
            }
            private set
            {
                if (Equals(_viewProfileCommand, value))
                    return;

                _viewProfileCommand = value;
                OnPropertyChanged("ViewProfileCommand");
            }
        }
        #endregion

        #region Command Methods
        private void OnResetPassword()
        {
            // In the free version no page is opened; a pair with 0 and false goes to the primary
            // composite view model.
            if (this.IsFreeVersion)
            {
                _sendMessage.Send(new ViewModelMessage<Tuple<int, bool>> { To = typeof(IPrimaryCompositeViewModel), Value = new Tuple<int, bool>(0, false), From = typeof(IPasswordManageViewModel) });
                return;
            }

            // UseShellExecute must be true for Process.Start to open a URL with the system's
            // default handler, because on .NET Core and later it defaults to false.
            Process.Start(new ProcessStartInfo(Constants.CHANGE_PASSWORD_URL) { UseShellExecute = true });
        }

        private void OnViewProfile()
        {
            // The profile page is not opened in the free version, and nothing else happens.
            if (this.IsFreeVersion)
                return;

            Process.Start(new ProcessStartInfo(Constants.MY_CLASSES_URL) { UseShellExecute = true });
        }
        #endregion

        #region Async Methods
        private async void GetLastSyncFireAndForget()
        {
            DateTime syncTime;
            // Any exception from the sync time read is swallowed and LastSyncDate keeps its
            // previous value.
            try
            {
                syncTime = await _syncTime.GetLastSyncTimeAsync();
            }
            catch (Exception)
            {
                return;
            }
            // ToLocalTime treats an Unspecified kind as UTC. The format gives a two-digit day, an
            // abbreviated month name, a four-digit year, a dash and a 24-hour time.
            LastSyncDate = syncTime.ToLocalTime().ToString("dd MMM yyyy - HH:mm");
        }
        #endregion
    }
}
