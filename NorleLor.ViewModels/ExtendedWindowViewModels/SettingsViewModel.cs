/*
 * Keeps three school settings for the settings panel and stores them on request. SetupAsync loads
 * the stored values into the fields without marking an edit, and any property change after that
 * sets IsEdited. SetClass and SaveSettingsCommand both store all three values through
 * IStoreApplicationSettings. _storedAlwaysOnTop holds the always-on-top value last loaded or
 * stored, so the main window is told only on a load that finds it true or on a save that changes
 * it. GetDataState reports unsaved edits to callers.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using DelegateCommand;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.VMMessage;

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    /// <summary>
    /// The settings panel: the school settings stored locally (always on top, behaviour step-down, consolidated pupil events).
    /// Edits are kept until they are set (SetClass or the save command); always on top then goes to the main window.
    /// </summary>
    public class SettingsViewModel : BaseViewModel, ISettingsViewModel
    {
        #region Fields
        private readonly IStoreApplicationSettings _storeSettings;
        private readonly IGetApplicationSettings _getSettings;
        private readonly ISend _sendMessage;
        /// <summary>
        /// True from the first property change after a load or save until a save succeeds; toggling
        /// a value back to where it was still leaves it true, e.g. false to true to false.
        /// </summary>
        private bool _isEdited;
        private bool _alwaysOnTop;
        private bool _isDisableBehaviourStepDown;
        private bool _isConsolidateAllPupilEvents;
        /// <summary>
        /// The always-on-top value last loaded or stored, compared with AlwaysOnTop after a save to
        /// decide whether the main window must be told.
        /// </summary>
        private bool _storedAlwaysOnTop;
        private ICommand _saveSettingsCommand;
        #endregion

        #region Properties
        public bool IsEdited
        {
            get
            {
                return _isEdited;
            }
            private set
            {
                if (_isEdited == value)
                    return;

                _isEdited = value;
                OnPropertyChanged("IsEdited");
            }
        }

        public bool AlwaysOnTop
        {
            get
            {
                return _alwaysOnTop;
            }
            set
            {
                if (_alwaysOnTop == value)
                    return;

                _alwaysOnTop = value;
                OnPropertyChanged("AlwaysOnTop");
                // Any change marks the panel edited, which both lets SaveAsync run and makes
                // GetDataState return true.
                IsEdited = true;
            }
        }

        public bool IsDisableBehaviourStepDown
        {
            get
            {
                return _isDisableBehaviourStepDown;
            }
            set
            {
                if (_isDisableBehaviourStepDown == value)
                    return;

                _isDisableBehaviourStepDown = value;
                OnPropertyChanged("IsDisableBehaviourStepDown");
                IsEdited = true;
            }
        }

        public bool IsConsolidateAllPupilEvents
        {
            get
            {
                return _isConsolidateAllPupilEvents;
            }
            set
            {
                if (_isConsolidateAllPupilEvents == value)
                    return;

                _isConsolidateAllPupilEvents = value;
                OnPropertyChanged("IsConsolidateAllPupilEvents");
                IsEdited = true;
            }
        }
        #endregion

        #region Constructor
        public SettingsViewModel(IStoreApplicationSettings storeSettings, IGetApplicationSettings getSettings)
        {
            _storeSettings = storeSettings;
            _getSettings = getSettings;
            // The message centre comes from the factory, not from the constructor's parameters;
            // SendOnTop goes through it.
            _sendMessage = MessageCentreFactory.GetMessageCentre();

            // The command and SetClass share one save path, so both obey the busy and edited
            // checks in SaveAsync.
            SaveSettingsCommand = new Command(SetClass);
        }
        #endregion

        #region Command Properties
        public ICommand SaveSettingsCommand
        {
            get
            {
                return _saveSettingsCommand;
            }
            private set
            {
                if (Equals(_saveSettingsCommand, value))
                    return;

                _saveSettingsCommand = value;
                OnPropertyChanged("SaveSettingsCommand");
            }
        }
        #endregion

        #region Setup
        /// <summary>
        /// Shows the stored settings and puts the main window on top when that is stored.
        /// </summary>
        public async Task SetupAsync()
        {
            IsBusy = true;
            var setting = await _getSettings.GetSchoolSettingAsync();
            IsBusy = false;

            // Writing the fields rather than the properties keeps the load from setting IsEdited,
            // so the notifications below are raised by hand for the view.
            _alwaysOnTop = _storedAlwaysOnTop = setting.AlwaysOnTop;
            _isDisableBehaviourStepDown = setting.IsDisableBehaviourStepDown;
            _isConsolidateAllPupilEvents = setting.IsConsolidateAllPupilEvents;
            OnPropertyChanged("AlwaysOnTop");
            OnPropertyChanged("IsDisableBehaviourStepDown");
            OnPropertyChanged("IsConsolidateAllPupilEvents");
            // Resets any edit flag left over from before this load.
            IsEdited = false;

            // On load only a stored true is sent; a stored false sends nothing.
            if (_storedAlwaysOnTop)
                SendOnTop(true);
        }
        #endregion

        #region State Methods
        public bool GetDataState()
        {
            return IsEdited;
        }

        /// <summary>
        /// Sets (stores) the edited settings.
        /// </summary>
        public void SetClass()
        {
            SaveFireAndForget();
        }
        #endregion

        #region Async Methods
        /// <summary>
        /// async void lets SetClass and the command start the save without awaiting it; callers get
        /// no signal when it ends.
        /// </summary>
        private async void SaveFireAndForget()
        {
            await SaveAsync();
        }

        private async Task SaveAsync()
        {
            // Returns with nothing stored while a save or load is running or when nothing changed,
            // so a second click during a save is dropped, not queued.
            if (IsBusy || !IsEdited)
                return;

            IsBusy = true;

            try
            {
                // The three values are stored one after another; the first call that throws skips
                // the rest and goes to the catch below.
                await _storeSettings.StoreAlwaysOnTopAsync(AlwaysOnTop);
                await _storeSettings.StoreBehaviourStepDownModeAsync(IsDisableBehaviourStepDown);
                await _storeSettings.StoreIsConsolidatePupilEventsAsync(IsConsolidateAllPupilEvents);
            }
            catch (Exception)
            {
                // not stored: the edits stay, to be saved again
                IsBusy = false;
                return;
            }

            // IsEdited is cleared only after all three stores have returned.
            IsEdited = false;
            IsBusy = false;

            // Example: stored false, edited to true and saved sends true; edited to true and back
            // to false before saving sends nothing, as the value did not change.
            if (_storedAlwaysOnTop != AlwaysOnTop)
            {
                _storedAlwaysOnTop = AlwaysOnTop;
                SendOnTop(AlwaysOnTop);
            }
        }

        private void SendOnTop(bool onTop)
        {
            // The message is addressed by interface type to the primary composite view model, from
            // the settings interface, and carries the pair of 1 and the on-top flag.
            _sendMessage.Send(new ViewModelMessage<Tuple<int, bool>> { To = typeof(IPrimaryCompositeViewModel), Value = new Tuple<int, bool>(1, onTop), From = typeof(ISettingsViewModel) });
        }
        #endregion
    }
}
