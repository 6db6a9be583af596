using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace NorleLor.ViewModels.Base
{
    /// <summary>
    /// The base of every view model: property change notification and the state the view models share.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        #region Fields

        private const string SETTINGS_FILE_NAME = "norlelor.set";
        /// <summary>
        /// Static, so every view model reads and writes the same id. Its setter raises no
        /// PropertyChanged.
        /// </summary>
        private static string _loggedInUserId;
        private bool _isBusy;
        private bool _isLock;
        private bool _login;

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        /// <summary>
        /// Gets or sets whether the view model is working.
        /// </summary>
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // Raises PropertyChanged only on an actual change, so setting the same value again
                // notifies nothing.
                if (_isBusy == value) return;
                _isBusy = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets whether the application is locked.
        /// </summary>
        public bool IsLock
        {
            get => _isLock;
            set
            {
                if (_isLock == value) return;
                _isLock = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets whether the login is shown.
        /// </summary>
        public bool Login
        {
            get => _login;
            set
            {
                if (_login == value) return;
                _login = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets or sets the id of the logged in user, one for the whole application.
        /// </summary>
        public string LoggedInUserId
        {
            get => _loggedInUserId;
            set => _loggedInUserId = value;
        }

        /// <summary>
        /// Gets whether this is the free version: the school version has been set by writing the settings file.
        /// </summary>
        public bool IsFreeVersion
        {
            get
            {
                // The file is read on every get. The school version needs the file to exist with
                // 0xFF as its first byte. A missing file, an empty file or any other first byte
                // means free.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), SETTINGS_FILE_NAME);
                if (!File.Exists(path)) return true;

                var data = File.ReadAllBytes(path);
                return data.Length == 0 || data[0] != 0xFF;
            }
        }

        #endregion

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
