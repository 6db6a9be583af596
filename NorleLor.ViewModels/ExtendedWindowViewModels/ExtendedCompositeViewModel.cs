/*
 * Runs the extended pane beside the pupils. It owns the panel view models, shows at most one of
 * them in SelectedView, and drives the traffic-light categories, the outstanding incident count
 * and an undo stack of logged events. Switching panels goes through CanCloseView, which blocks on
 * unsaved changes, then CloseViewAsync for the old panel and OpenViewAsync for the new one, in
 * that order, because both read SelectedView. Other view models are reached through the message
 * centre, where the int in each message picks the action, and Receive and ReceiveAsync handle the
 * answers and requests that come back.
 */
using DelegateCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.VMMessage;

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    /// <summary>
    /// The extended pane of the main window: the traffic lights that open the behaviours, the panel shown beside the pupils,
    /// and the undo history of the events logged since the last sync.
    /// </summary>
    public class ExtendedCompositeViewModel : BaseViewModel, IExtendedCompositeViewModel, IMessageSubscriber
    {
        #region Fields

        private readonly IGetBehaviourCategories _behaviourManager;
        private readonly ISetStudentBehaviour _setStudentBehaviour;
        private readonly IGetIncidentDetails _incidentDetails;
        private readonly ISend _sendMessage;
        /// <summary>
        /// Events pushed by the pupil view while logging, undone newest first;
        /// ClearUndoEventHistory empties the stack.
        /// </summary>
        private readonly Stack<Event> _undoEvents = new Stack<Event>();
        /// <summary>
        /// Set only by messages from the pupil view; it stays null until the first one arrives.
        /// </summary>
        private Class _selectedClass;
        private object _selectedView;
        private List<BehaviourCategory> _behaviourCategories;
        private int _outstandingReportCount;
        private ICommand _showViewCommand;
        private ICommand _openBehavioursCommand;
        private ICommand _closeViewCommand;
        private ICommand _saveCommand;
        private ICommand _cancelCommand;
        private ICommand _undoCommand;
        private ICommand _generateDemoClassCommand;

        #endregion

        #region Properties

        public IAdminViewModel AdminViewModel { get; }

        public IReportViewModel ReportViewModel { get; }

        public IStarOfDayViewModel StarOfDayViewModel { get; }

        public IBehaviourViewModel BehaviourViewModel { get; }

        public IBehaviourCustomisationViewModel BehaviourCustomisationViewModel { get; }

        public ISettingsViewModel SettingsViewModel { get; }

        public IMessageViewModel MessageViewModel { get; }

        public IClassStudentSetupViewModel ClassStudentSetupViewModel { get; }

        public IPasswordManageViewModel PasswordManageViewModel { get; }

        public ITeacherSetupViewModel TeacherSetupViewModel { get; }

        /// <summary>
        /// The panel shown, one of the view models above, or null when none is.
        /// </summary>
        public object SelectedView
        {
            get => _selectedView;
            private set
            {
                if (Equals(_selectedView, value)) return;
                _selectedView = value;
                OnPropertyChanged();
                // IsExtended is derived from SelectedView, so its change is announced with it.
                OnPropertyChanged(nameof(IsExtended));
            }
        }

        public bool IsExtended => SelectedView != null;

        /// <summary>
        /// The traffic lights: each category opens its behaviours.
        /// </summary>
        public List<BehaviourCategory> BehaviourCategories
        {
            get => _behaviourCategories;
            private set
            {
                if (Equals(_behaviourCategories, value)) return;
                _behaviourCategories = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Incident reports still to be dealt with (school version).
        /// </summary>
        public int OutstandingReportCount
        {
            get => _outstandingReportCount;
            private set
            {
                if (_outstandingReportCount == value) return;
                _outstandingReportCount = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Constructor

        public ExtendedCompositeViewModel(IAdminViewModel adminViewModel, IReportViewModel reportViewModel,
            IStarOfDayViewModel starOfDayViewModel, IBehaviourViewModel behaviourViewModel,
            IBehaviourCustomisationViewModel behaviourCustomisationViewModel, ISettingsViewModel settingsViewModel,
            IMessageViewModel messageViewModel, IClassStudentSetupViewModel classStudentSetupViewModel,
            IPasswordManageViewModel passwordManageViewModel, ITeacherSetupViewModel teacherSetupViewModel,
            IGetBehaviourCategories behaviourManager, ISetStudentBehaviour setStudentBehaviour, IGetIncidentDetails incidentDetails)
        {
            AdminViewModel = adminViewModel;
            ReportViewModel = reportViewModel;
            StarOfDayViewModel = starOfDayViewModel;
            BehaviourViewModel = behaviourViewModel;
            BehaviourCustomisationViewModel = behaviourCustomisationViewModel;
            SettingsViewModel = settingsViewModel;
            MessageViewModel = messageViewModel;
            ClassStudentSetupViewModel = classStudentSetupViewModel;
            PasswordManageViewModel = passwordManageViewModel;
            TeacherSetupViewModel = teacherSetupViewModel;
            _behaviourManager = behaviourManager;
            _setStudentBehaviour = setStudentBehaviour;
            _incidentDetails = incidentDetails;
            // Starts empty so the traffic lights bind to a list before SetupAsync reads the
            // categories.
            BehaviourCategories = new List<BehaviourCategory>();

            ShowViewCommand = new Command(OnShowView);
            OpenBehavioursCommand = new Command(OnOpenBehaviours);
            CloseViewCommand = new Command(OnCloseView);
            SaveCommand = new Command(OnSave);
            CancelCommand = new Command(OnCancel);
            UndoCommand = new Command(OnUndo);
            GenerateDemoClassCommand = new Command(OnGenerateDemoClass);

            // Subscribes under the interface type, so messages sent To IExtendedCompositeViewModel
            // reach Receive and ReceiveAsync.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            ((ISubscribe)_sendMessage).Subscribe(this, typeof(IExtendedCompositeViewModel));
        }

        #endregion

        #region Commands

        /// <summary>
        /// Shows the panel given as the parameter (one of the panel view models).
        /// </summary>
        public ICommand ShowViewCommand
        {
            get => _showViewCommand;
            private set
            {
                if (Equals(_showViewCommand, value)) return;
                _showViewCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Opens the behaviours of the category given as the parameter for the selected pupils.
        /// </summary>
        public ICommand OpenBehavioursCommand
        {
            get => _openBehavioursCommand;
            private set
            {
                if (Equals(_openBehavioursCommand, value)) return;
                _openBehavioursCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand CloseViewCommand
        {
            get => _closeViewCommand;
            private set
            {
                if (Equals(_closeViewCommand, value)) return;
                _closeViewCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Saves the changes made in the behaviour customisation or the class setup.
        /// </summary>
        public ICommand SaveCommand
        {
            get => _saveCommand;
            private set
            {
                if (Equals(_saveCommand, value)) return;
                _saveCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Drops the changes made in the behaviour customisation or the class setup and closes it.
        /// </summary>
        public ICommand CancelCommand
        {
            get => _cancelCommand;
            private set
            {
                if (Equals(_cancelCommand, value)) return;
                _cancelCommand = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Undoes the last event logged since the last sync.
        /// </summary>
        public ICommand UndoCommand
        {
            get => _undoCommand;
            private set
            {
                if (Equals(_undoCommand, value)) return;
                _undoCommand = value;
                OnPropertyChanged();
            }
        }

        public ICommand GenerateDemoClassCommand
        {
            get => _generateDemoClassCommand;
            private set
            {
                if (Equals(_generateDemoClassCommand, value)) return;
                _generateDemoClassCommand = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Setup

        /// <summary>
        /// Sets up the panels that are read before they are opened; the admin, star of the day and school classes
        /// panels are set up when they are opened.
        /// </summary>
        public async Task SetupAsync()
        {
            // Seeds the default behaviours on the first run, before the traffic lights read them
            await BehaviourCustomisationViewModel.SetupAsync();
            // Read after the seeding above, so a first run shows the new categories.
            await GetBehaviourCategoriesAsync();
            // The class setup then reloads its classes, keeping its selection if it still exists.
            await ClassStudentSetupViewModel.SetupAsync();
            await SettingsViewModel.SetupAsync();
            await GetOutstandingReportCountAsync();
        }

        /// <summary>
        /// Lets Receive rerun the setup without awaiting it.
        /// </summary>
        private async void SetupFireAndForget()
        {
            await SetupAsync();
        }

        public void UpgradeToSchoolPropertyChanged()
        {
            // IsFreeVersion reads the settings file on every get, so raising the change makes
            // bindings read the new state.
            OnPropertyChanged(nameof(IsFreeVersion));
        }

        private async void GetBehaviourCategoriesFireAndForget()
        {
            await GetBehaviourCategoriesAsync();
        }

        private async Task GetBehaviourCategoriesAsync()
        {
            var categories = await _behaviourManager.GetCategoriesAsync();
            // Ordered by each category's Order, so the lights keep a fixed sequence.
            BehaviourCategories = categories.OrderBy(c => c.Order).ToList();
        }

        private async void GetOutstandingReportCountFireAndForget()
        {
            await GetOutstandingReportCountAsync();
        }

        private async Task GetOutstandingReportCountAsync()
        {
            // Incident reports exist only in the school version; the free version keeps the
            // current count.
            if (IsFreeVersion) return;

            // The setter raises a change only when the count differs.
            OutstandingReportCount = await _incidentDetails.GetOutstandingIncidentCount();
        }

        #endregion

        #region Views

        private async void OnShowView(object view)
        {
            // Showing the panel that is already shown does nothing, so it is not torn down and set
            // up again.
            if (view == null || Equals(SelectedView, view)) return;
            // With unsaved changes the switch is refused, and CanCloseView has already asked the
            // main window to deal with them.
            if (!CanCloseView()) return;

            // The old panel is closed before the new one is set, since CloseViewAsync tears down
            // whatever SelectedView holds.
            await CloseViewAsync();
            SelectedView = view;
            // Runs after the assignment because OpenViewAsync picks its setup from SelectedView.
            await OpenViewAsync();
        }

        private async Task OpenViewAsync()
        {
            // Panels without a branch here, such as behaviour customisation or messages, need no
            // setup on opening.
            if (Equals(SelectedView, AdminViewModel)) await AdminViewModel.SetupAsync();
            else if (Equals(SelectedView, StarOfDayViewModel)) await StarOfDayViewModel.SetupAsync();
            else if (Equals(SelectedView, PasswordManageViewModel)) PasswordManageViewModel.Refresh();
            else if (Equals(SelectedView, TeacherSetupViewModel)) TeacherSetupViewModel.Setup();
            else if (Equals(SelectedView, ClassStudentSetupViewModel)) ClassStudentSetupViewModel.SelectClass();
            else if (Equals(SelectedView, ReportViewModel) || Equals(SelectedView, SettingsViewModel))
            {
                // The class list answers when a class is selected
                _sendMessage.Send(new ViewModelMessage<int>
                {
                    To = typeof(IClassViewModel),
                    Value = 2,
                    From = typeof(IExtendedCompositeViewModel)
                });
            }
        }

        private async void OnOpenBehaviours(object category)
        {
            var behaviourCategory = category as BehaviourCategory;
            // Needs a category from the traffic light and a class already reported by the pupil
            // view; otherwise nothing opens.
            if (behaviourCategory == null || _selectedClass == null) return;

            // When the behaviours are already shown they stay open and only receive the new
            // category, so switching traffic lights skips the close and its checks.
            if (!Equals(SelectedView, BehaviourViewModel))
            {
                if (!CanCloseView()) return;
                await CloseViewAsync();
                // Set directly without OpenViewAsync, because the behaviour panel gets its data
                // from the message sent next.
                SelectedView = BehaviourViewModel;
            }

            _sendMessage.Send(new ViewModelMessage<Tuple<BehaviourCategory, Class>>
            {
                To = typeof(IBehaviourViewModel),
                Value = new Tuple<BehaviourCategory, Class>(behaviourCategory, _selectedClass),
                From = typeof(IExtendedCompositeViewModel)
            });
        }

        /// <summary>
        /// Whether the panel shown has no unsaved changes; otherwise the main window asks to save them.
        /// </summary>
        private bool CanCloseView()
        {
            // Only behaviour customisation, class setup and settings keep unsaved data; && binds
            // tighter than ||, so each state is read only when its panel is shown.
            var hasChanges = Equals(SelectedView, BehaviourCustomisationViewModel) && BehaviourCustomisationViewModel.GetDataState()
                || Equals(SelectedView, ClassStudentSetupViewModel) && ClassStudentSetupViewModel.GetDataState()
                || Equals(SelectedView, SettingsViewModel) && SettingsViewModel.GetDataState();
            if (!hasChanges) return true;

            _sendMessage.Send(new ViewModelMessage<int>
            {
                To = typeof(IPrimaryCompositeViewModel),
                Value = 1,
                From = typeof(IExtendedCompositeViewModel)
            });
            // The caller must stop on false; the panel stays shown.
            return false;
        }

        private async void OnCloseView()
        {
            if (!CanCloseView()) return;
            // Closes only after the unsaved-changes check; CloseExtendedViews skips that check.
            await CloseViewAsync();
        }

        private async void CloseViewFireAndForget()
        {
            await CloseViewAsync();
        }

        private async Task CloseViewAsync()
        {
            var view = SelectedView;
            // Cleared before any teardown is awaited, so the pane hides at once, and a second
            // close finds nothing shown.
            SelectedView = null;

            // Dispatch uses the captured panel, since SelectedView is already null.
            if (Equals(view, AdminViewModel)) await AdminViewModel.CloseAsync();
            else if (Equals(view, StarOfDayViewModel)) await StarOfDayViewModel.CloseAsync();
            else if (Equals(view, ReportViewModel))
            {
                ReportViewModel.ClearReports();

                // Releases the class list from the report search
                await _sendMessage.SendAsync(new ViewModelMessage<int>
                {
                    To = typeof(IClassViewModel),
                    Value = 1,
                    From = typeof(IExtendedCompositeViewModel)
                });
            }
            else if (Equals(view, BehaviourViewModel))
            {
                BehaviourViewModel.CleanVM();

                // Restores the traffic light that opened the behaviours
                _sendMessage.Send(new ViewModelMessage<int>
                {
                    To = typeof(IPrimaryCompositeViewModel),
                    Value = 0,
                    From = typeof(IExtendedCompositeViewModel)
                });
            }
            else if (Equals(view, TeacherSetupViewModel) && !IsFreeVersion)
            {
                // Brings down the classes set up on the server
                await _sendMessage.SendAsync(new ViewModelMessage<int>
                {
                    To = typeof(IPrimaryCompositeViewModel),
                    Value = 1,
                    From = typeof(IExtendedCompositeViewModel)
                });
                // Follows the awaited request to the primary pane; closing teacher setup in the
                // free version does nothing here.
                RefreshClasses();
            }
        }

        public void CloseExtendedViews()
        {
            CloseViewFireAndForget();
        }

        private async void OnSave()
        {
            // Saving leaves the panel open; only Cancel closes it.
            if (Equals(SelectedView, BehaviourCustomisationViewModel))
            {
                await BehaviourCustomisationViewModel.SaveAsync();
            }
            else if (Equals(SelectedView, ClassStudentSetupViewModel))
            {
                await ClassStudentSetupViewModel.SaveAsync();
                // After the class setup has written its changes, the class list is told to reload
                // them.
                RefreshClasses();
            }
            else if (Equals(SelectedView, SettingsViewModel))
            {
                // The settings panel applies its class choice; nothing is awaited.
                SettingsViewModel.SetClass();
            }
        }

        private async void OnCancel()
        {
            // Each panel drops its changes before closing; for the class setup that reload runs in
            // the background.
            if (Equals(SelectedView, BehaviourCustomisationViewModel)) BehaviourCustomisationViewModel.Cancel();
            else if (Equals(SelectedView, ClassStudentSetupViewModel)) ClassStudentSetupViewModel.Cancel();
            else if (Equals(SelectedView, SettingsViewModel)) await SettingsViewModel.SetupAsync();
            else return;

            // Reached only for the three panels that hold unsaved data.
            await CloseViewAsync();
        }

        private async void OnGenerateDemoClass()
        {
            // Ignored while the class setup is busy, though the class list is still refreshed
            // afterwards.
            await ClassStudentSetupViewModel.GenerateDemoClassAsync();
            RefreshClasses();
        }

        /// <summary>
        /// The class list reads the classes again and selects its class, so the pupils are worked out again.
        /// </summary>
        private void RefreshClasses()
        {
            _sendMessage.Send(new ViewModelMessage<int>
            {
                To = typeof(IClassViewModel),
                Value = 0,
                From = typeof(IExtendedCompositeViewModel)
            });
        }

        #endregion

        #region Undo

        private async void OnUndo()
        {
            // IsBusy keeps a double click from undoing two events while one is running; an empty
            // stack does nothing.
            if (IsBusy || !_undoEvents.Any()) return;

            IsBusy = true;
            // The event is popped before the call, so it leaves the stack whatever the call's
            // outcome.
            await _setStudentBehaviour.UndoLastEventAsync(_undoEvents.Pop().Id);
            IsBusy = false;

            // The class list reloads so the undone event no longer shows.
            RefreshClasses();
        }

        public void ClearUndoEventHistory()
        {
            _undoEvents.Clear();
        }

        #endregion

        public void Receive<T>(IMessage<T> message)
        {
            // Each block matches one sender; an early return inside a block ends the whole method,
            // and the later blocks check other senders anyway.
            if (message.From == typeof(IStudentViewModel))
            {
                // The pupil view reports the current class, used to open behaviours, and each
                // logged event, kept for undo.
                if (message is ViewModelMessage<Class> classMessage) _selectedClass = classMessage.Value;
                if (message is ViewModelMessage<Event> eventMessage) _undoEvents.Push(eventMessage.Value);
            }

            if (message.From == typeof(IClassViewModel))
            {
                if (!(message is ViewModelMessage<Tuple<int, object>> m)) { return; }
                // Value 2 is the class list's answer to the request that OpenViewAsync sends with
                // value 2 for the report and settings panels.
                if (m.Value.Item1 != 2) { return; }

                // A class is selected
                if (Equals(SelectedView, ReportViewModel)) ReportViewModel.GetDefaultClassReport();
                // The settings panel applies the newly selected class only while it is shown.
                if (Equals(SelectedView, SettingsViewModel)) SettingsViewModel.SetClass();
            }

            if (message.From == typeof(IBehaviourViewModel))
            {
                if (!(message is ViewModelMessage<int> m)) { return; }
                // Value 1 from the behaviour panel closes it, but only while it is the panel
                // shown.
                if (m.Value == 1 && Equals(SelectedView, BehaviourViewModel)) CloseViewFireAndForget();
            }

            // The default behaviours have been set up
            if (message.From == typeof(IBehaviourCustomisationViewModel))
            {
                if (!(message is ViewModelMessage<bool>)) { return; }
                // Rereads the categories so the traffic lights show the seeded behaviours.
                GetBehaviourCategoriesFireAndForget();
            }

            // A class has been deleted
            if (message.From == typeof(IClassStudentSetupViewModel)) RefreshClasses();

            // A first time user has no classes or pupils yet
            if (message.From == typeof(ILoginViewModel))
            {
                if (!(message is ViewModelMessage<bool> m) || !m.Value) { return; }
                // Opens the class setup for a first-time user; OnShowView still refuses if the
                // current panel has unsaved changes.
                OnShowView(ClassStudentSetupViewModel);
            }

            if (message.From == typeof(IPrimaryCompositeViewModel))
            {
                if (!(message is ViewModelMessage<int> m)) { return; }
                // Other values from the primary pane are ignored.
                switch (m.Value)
                {
                    case 0: // All data refreshed
                        // Reruns the whole setup in the background.
                        SetupFireAndForget();
                        break;

                    case 1: // Sync completed
                        // After a sync, the password list and the incident count are read again.
                        PasswordManageViewModel.Refresh();
                        GetOutstandingReportCountFireAndForget();
                        break;
                }
            }
        }

        /// <summary>
        /// Awaits its work, unlike Receive, which starts its work in the background.
        /// </summary>
        public async Task ReceiveAsync<T>(IMessage<T> message)
        {
            if (message.From == typeof(IAdminViewModel))
            {
                if (!(message is ViewModelMessage<int> m)) { return; }
                // Value 0 recounts the outstanding incidents; value 1 closes the admin panel only
                // if it is the one shown; other values do nothing.
                switch (m.Value)
                {
                    case 0: // Incident reports changed
                        await GetOutstandingReportCountAsync();
                        break;

                    case 1:
                        if (Equals(SelectedView, AdminViewModel)) await CloseViewAsync();
                        break;
                }
            }
        }
    }
}
