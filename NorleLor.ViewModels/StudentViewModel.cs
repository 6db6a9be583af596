/*
 * Loads the pupils of the class named in messages from the class view model, works out each
 * pupil's points and traffic light colour, and shows them as tiles sorted by name. The current
 * selection is broadcast to the behaviour and report view models, and behaviours or detentions
 * sent back by the behaviour view model are logged on the selected pupils. After each log, only
 * those tiles are recalculated, and the event is passed on for undo and sync. The selected class
 * is the shared state: each load sets it first and checks it again after its awaits, so late
 * results for an earlier class are dropped. A lock snapshot keeps the selection fixed while a
 * detention is booked.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DelegateCommand;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.ItemViewModels;
using NorleLor.ViewModels.VMMessage;

namespace NorleLor.ViewModels
{
    /// <summary>
    /// The pupils of the selected class as tiles with their traffic light and points; logs what the teacher chooses on the selected pupils.
    /// </summary>
    public class StudentViewModel : BaseViewModel, IStudentViewModel, IMessageSubscriber
    {
        #region Fields

        private readonly IGetStudents _getStudents;
        private readonly ICalculateStudentState _studentState;
        private readonly IGetBehaviourCategories _behaviourManager;
        private readonly ISetStudentBehaviour _setStudentBehaviour;
        private readonly ISend _sendMessage;
        private Class _selectedClass;
        private ObservableCollection<StudentItemViewModel> _students;
        private bool _isLocked;
        /// <summary>
        /// Starts empty so that the lookup against it works even before any lock has been taken.
        /// </summary>
        private List<StudentItemViewModel> _lockedSelection = new List<StudentItemViewModel>();
        private bool _showLockOverlay;
        private ICommand _resetCommand;

        #endregion

        #region Properties

        /// <summary>
        /// The pupils of the selected class.
        /// </summary>
        public ObservableCollection<StudentItemViewModel> Students
        {
            get => _students;
            private set
            {
                if (Equals(_students, value)) return;
                _students = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets whether the selection of pupils is locked while a detention is booked for them.
        /// </summary>
        public bool IsLocked
        {
            get => _isLocked;
            private set
            {
                if (_isLocked == value) return;
                _isLocked = value;
                OnPropertyChanged();
            }
        }

        public bool ShowLockOverlay
        {
            get => _showLockOverlay;
            private set
            {
                if (_showLockOverlay == value) return;
                _showLockOverlay = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Constructor

        public StudentViewModel(IGetStudents getStudents, ICalculateStudentState studentState,
            IGetBehaviourCategories behaviourManager, ISetStudentBehaviour setStudentBehaviour)
        {
            _getStudents = getStudents;
            _studentState = studentState;
            _behaviourManager = behaviourManager;
            _setStudentBehaviour = setStudentBehaviour;
            Students = new ObservableCollection<StudentItemViewModel>();
            // The command runs the async void reset without waiting for it, so the command returns
            // before the reset finishes.
            ResetCommand = new Command(OnResetFireAndForget);

            // Registers this instance with the message centre under IStudentViewModel, the same
            // type it names as sender in every message it sends.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            ((ISubscribe)_sendMessage).Subscribe(this, typeof(IStudentViewModel));
        }

        #endregion

        #region Commands

        /// <summary>
        /// Resets the points and colour of the selected pupils.
        /// </summary>
        public ICommand ResetCommand
        {
            get => _resetCommand;
            private set
            {
                if (Equals(_resetCommand, value)) return;
                _resetCommand = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Pupils

        /// <summary>
        /// Lets the synchronous Receive start a load without waiting for it to finish.
        /// </summary>
        private async void GetStudentsFireAndForget(Class selectedClass)
        {
            await GetStudentsAsync(selectedClass);
        }

        private async Task GetStudentsAsync(Class selectedClass)
        {
            // The class is recorded and sent on before any await, so a later selection replaces it
            // and the staleness check below can catch the earlier load.
            SelectClass(selectedClass);
            if (selectedClass == null)
            {
                // With no class, an empty collection replaces the tiles and an empty selection is
                // broadcast.
                ShowStudents(new List<StudentItemViewModel>());
                return;
            }

            IsBusy = true;
            var students = await _getStudents.GetClassStudentsAsync(selectedClass.Id);
            var tiles = students.Select(s => new StudentItemViewModel { Student = s }).ToList();
            await CalculateStudentsAsync(tiles, selectedClass.Id);
            IsBusy = false;

            // If another class was selected while this one loaded, these tiles are discarded.
            // IsBusy has already been cleared either way.
            if (_selectedClass != selectedClass) return;
            ShowStudents(tiles);
        }

        private async void GetStudentsInDateRangeFireAndForget(Class selectedClass, DateTime from, DateTime to)
        {
            await GetStudentsInDateRangeAsync(selectedClass, from, to);
        }

        /// <summary>
        /// Shows the pupils who were in the class in the date range of a report, without their points.
        /// </summary>
        private async Task GetStudentsInDateRangeAsync(Class selectedClass, DateTime from, DateTime to)
        {
            SelectClass(selectedClass);
            // With no class, the tiles already shown stay as they are, unlike the load for the
            // current day.
            if (selectedClass == null) return;

            IsBusy = true;
            var students = await _getStudents.GetClassStudentsInDateRangeAsync(selectedClass.Id, from, to);
            IsBusy = false;

            if (_selectedClass != selectedClass) return;
            // A null result becomes an empty list. No points or colours are calculated for these
            // tiles.
            ShowStudents((students ?? new Student[0]).Select(s => new StudentItemViewModel(false) { Student = s }).ToList());
        }

        private void SelectClass(Class selectedClass)
        {
            // Any new class drops the detention lock and its overlay, because the locked tiles
            // belong to the old collection.
            _selectedClass = selectedClass;
            IsLocked = false;
            ShowLockOverlay = false;

            _sendMessage.Send(new ViewModelMessage<Class>
            {
                To = typeof(IExtendedCompositeViewModel),
                Value = selectedClass,
                From = typeof(IStudentViewModel)
            });
        }

        private void ShowStudents(List<StudentItemViewModel> tiles)
        {
            // A new collection is built rather than the old one being edited, so the view rebinds
            // once. The tiles are sorted by first name, then by last name.
            Students = new ObservableCollection<StudentItemViewModel>(tiles
                .OrderBy(t => t.Student.FirstName)
                .ThenBy(t => t.Student.LastName));
            // The new tiles' selection is broadcast at once, so the behaviours and the report stop
            // acting on tiles that are no longer shown.
            SendSelectedStudents();
        }

        /// <summary>
        /// Works out the points and the traffic light of each pupil in the selected class.
        /// </summary>
        private async Task CalculateStudentsAsync(List<StudentItemViewModel> tiles, Guid classId)
        {
            // The categories are fetched once per call and shared by every pupil's state
            // calculation and colour lookup.
            var categories = (await _behaviourManager.GetCategoriesAsync()).ToList();

            // Points for all the given pupils are worked out in one batch call, before each
            // pupil's state is worked out one by one.
            await _studentState.CalculateClassStudentPoints(tiles.Select(t => t.Student).ToList(), classId);
            foreach (var tile in tiles)
            {
                await _studentState.CalculateCurrentStudentState(tile.Student, categories, classId);

                // The colour comes from the first negative category whose Order equals the pupil's
                // State. For example, with State 2 and negative categories of Order 1, 2 and 3,
                // the Order 2 category is used. With State 0 and no Order 0 category, HasColour is
                // false and Colour is 0.
                var category = categories.FirstOrDefault(c => !c.IsPositive && c.Order == tile.Student.State);
                tile.TotalPoints = tile.Student.Points;
                tile.ShowTotalPoints = true;
                tile.HasColour = category != null;
                tile.ShowColour = category != null && category.ShowColour;
                tile.Colour = category != null ? category.Colour : 0;
            }
        }

        /// <summary>
        /// Reads the tiles' IsSelected flags each time and returns a new list, so callers get a
        /// snapshot that later clicks don't change.
        /// </summary>
        private List<StudentItemViewModel> GetSelectedStudents()
        {
            return Students.Where(s => s.IsSelected).ToList();
        }

        private void ClearSelection()
        {
            foreach (var student in GetSelectedStudents())
            {
                student.IsSelected = false;
            }
        }

        /// <summary>
        /// Hands the selected pupils and their class to the behaviours, which log on them, and to the report, which reports on them.
        /// </summary>
        private void SendSelectedStudents()
        {
            // Both recipients get the same tuple: the tiles selected now and the current class,
            // which may be null.
            var selected = new Tuple<IEnumerable<StudentItemViewModel>, Class>(GetSelectedStudents(), _selectedClass);

            foreach (var to in new[] { typeof(IBehaviourViewModel), typeof(IReportViewModel) })
            {
                _sendMessage.Send(new ViewModelMessage<Tuple<IEnumerable<StudentItemViewModel>, Class>>
                {
                    To = to,
                    Value = selected,
                    From = typeof(IStudentViewModel)
                });
            }
        }

        #endregion

        #region Logging

        private async void SetBehaviourFireAndForget(Behaviour behaviour, BehaviourCategory category, bool keepOpen)
        {
            // Any log first drops the detention lock and overlay, so the lock is released even
            // when nothing is logged.
            IsLocked = false;
            ShowLockOverlay = false;
            var selected = GetSelectedStudents();
            if (_selectedClass == null || !selected.Any()) return;

            // The class id is captured before the await, so the log and the recalculation use the
            // class that was selected when the log began.
            var classId = _selectedClass.Id;
            IsBusy = true;
            var loggedEvent = await _setStudentBehaviour.SetStudentBehaviourAsync(selected.Select(s => s.Student.Id).ToArray(),
                behaviour, classId, category, LoggedInUserId);
            IsBusy = false;

            await OnLoggedAsync(loggedEvent, selected, classId, behaviour, category, keepOpen);
        }

        private async void SetDetentionFireAndForget(BehaviourDetentionGroup detentionGroup, Behaviour behaviour,
            BehaviourCategory category, DateTime selectedDay, bool isAfternoon, bool keepOpen)
        {
            IsLocked = false;
            ShowLockOverlay = false;
            var selected = GetSelectedStudents();
            if (_selectedClass == null || !selected.Any()) return;

            var studentIds = selected.Select(s => s.Student.Id).ToArray();
            var classId = _selectedClass.Id;
            IsBusy = true;
            // With no group, the standard detention call is used, and it takes neither the day nor
            // the afternoon flag.
            var loggedEvent = detentionGroup == null
                ? await _setStudentBehaviour.SetStudentStandardDetentionAsync(studentIds, behaviour, classId, LoggedInUserId)
                : await _setStudentBehaviour.SetStudentDetentionAsync(studentIds, detentionGroup, behaviour, classId,
                    LoggedInUserId, selectedDay, isAfternoon);
            IsBusy = false;

            await OnLoggedAsync(loggedEvent, selected, classId, behaviour, category, keepOpen);
        }

        /// <summary>
        /// Shows the logged behaviour on the pupils' tiles and in the main window, and keeps it for undo until the next sync.
        /// </summary>
        private async Task OnLoggedAsync(Event loggedEvent, List<StudentItemViewModel> selected, Guid classId,
            Behaviour behaviour, BehaviourCategory category, bool keepOpen)
        {
            // A null event means nothing was logged. The tiles are not recalculated and stay
            // selected.
            if (loggedEvent == null) return;

            await CalculateStudentsAsync(selected, classId);
            foreach (var student in selected)
            {
                student.FlashColour = category.Colour;
                student.OnUpdated(true);
                // With keepOpen, the pupils stay selected so that more can be logged on them.
                if (!keepOpen) student.IsSelected = false;
            }

            _sendMessage.Send(new ViewModelMessage<Tuple<Behaviour, BehaviourCategory>>
            {
                To = typeof(IPrimaryCompositeViewModel),
                Value = new Tuple<Behaviour, BehaviourCategory>(behaviour, category),
                From = typeof(IStudentViewModel)
            });

            // Runs last, after the tiles and the main window already show the new behaviour.
            await OnEventLoggedAsync(loggedEvent);
        }

        private async void ClearColourFireAndForget(StudentItemViewModel student)
        {
            // Ignores a clear-colour request when no class is selected or no tile is given.
            if (_selectedClass == null || student == null) return;

            var classId = _selectedClass.Id;
            IsBusy = true;
            var loggedEvent = await _setStudentBehaviour.ClearStudentColourBehaviourAsync(student.Student.Id, classId);
            IsBusy = false;
            if (loggedEvent == null) return;

            // Only this one tile is recalculated, although the categories are still fetched again.
            await CalculateStudentsAsync(new List<StudentItemViewModel> { student }, classId);
            student.OnUpdated();
            await OnEventLoggedAsync(loggedEvent);
        }

        private async void OnResetFireAndForget()
        {
            var selected = GetSelectedStudents();
            // Only reset checks IsBusy, so a reset is ignored while another load or log is
            // running.
            if (IsBusy || _selectedClass == null || !selected.Any()) return;

            var classId = _selectedClass.Id;
            IsBusy = true;
            var loggedEvent = await _setStudentBehaviour.ClearStudentBehaviourAsync(selected.Select(s => s.Student.Id).ToArray(),
                classId);
            IsBusy = false;
            if (loggedEvent == null) return;

            await CalculateStudentsAsync(selected, classId);
            foreach (var student in selected)
            {
                student.OnUpdated();
            }

            await OnEventLoggedAsync(loggedEvent);
        }

        /// <summary>
        /// Hands the event to the undo history and sets the sync going in thirty seconds, which leaves time to undo it.
        /// </summary>
        private async Task OnEventLoggedAsync(Event loggedEvent)
        {
            _sendMessage.Send(new ViewModelMessage<Event>
            {
                To = typeof(IExtendedCompositeViewModel),
                Value = loggedEvent,
                From = typeof(IStudentViewModel)
            });

            // Unlike the other sends, this one is awaited, so the caller resumes only after it is
            // handled.
            await _sendMessage.SendAsync(new ViewModelMessage<int>
            {
                To = typeof(IPrimaryCompositeViewModel),
                Value = 2,
                From = typeof(IStudentViewModel)
            });
        }

        #endregion

        public void Receive<T>(IMessage<T> message)
        {
            // Messages are routed first by sender type and then by payload type. A payload of the
            // wrong type returns from the whole method.
            if (message.From == typeof(IClassViewModel))
            {
                if (!(message is ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>> m)) { return; }
                switch (m.Value.Item1)
                {
                    case 0: // Report initialisation or pupil cell double clicked
                    case 3: // Class selected in the report search
                        GetStudentsInDateRangeFireAndForget(m.Value.Item2, m.Value.Item3, m.Value.Item4);
                        break;

                    case 1: // Class selected
                    case 4: // No class
                        GetStudentsFireAndForget(m.Value.Item2);
                        break;

                    case 2: // Whole class toggled in the report search
                        // The whole-class toggle clears the selection only when its flag is true.
                        // A false flag changes nothing.
                        if (m.Value.Item5) ClearSelection();
                        break;
                }
            }

            if (message.From == typeof(StudentItemViewModel))
            {
                if (!(message is ViewModelMessage<Tuple<int, StudentItemViewModel>> m)) { return; }
                if (m.Value.Item1 == 0) // Clear colour
                {
                    ClearColourFireAndForget(m.Value.Item2);
                }
            }

            if (message.From == typeof(IBehaviourViewModel))
            {
                if (message is ViewModelMessage<int> lockMessage)
                {
                    switch (lockMessage.Value)
                    {
                        case 0: // Lock the selected pupils while a detention is booked
                            // Snapshots which tiles were selected when the lock was taken.
                            // ReceiveAsync restores each tile's selection from this snapshot while
                            // the lock holds.
                            _lockedSelection = GetSelectedStudents();
                            IsLocked = true;
                            break;

                        case 1:
                            ShowLockOverlay = true;
                            break;

                        case 2:
                            ShowLockOverlay = false;
                            IsLocked = false;
                            break;
                    }
                }

                // The tuple carries the behaviour, its category and whether the selection stays
                // open afterwards.
                if (message is ViewModelMessage<Tuple<Behaviour, BehaviourCategory, bool>> behaviourMessage)
                {
                    SetBehaviourFireAndForget(behaviourMessage.Value.Item1, behaviourMessage.Value.Item2, behaviourMessage.Value.Item3);
                }

                // A detention (a null group is the standard detention), booked for a day at lunch or in the afternoon
                if (message is ViewModelMessage<Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory, DateTime, bool>> detentionMessage)
                {
                    var d = detentionMessage.Value;
                    // This form always keeps the pupils selected, because keepOpen is passed as
                    // true.
                    SetDetentionFireAndForget(d.Item1, d.Item2, d.Item3, d.Item4, d.Item5, true);
                }

                // A detention booked for a day, with whether the behaviours stay open
                if (message is ViewModelMessage<Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory, DateTime, bool, bool>> dayMessage)
                {
                    var d = dayMessage.Value;
                    SetDetentionFireAndForget(d.Item1, d.Item2, d.Item3, d.Item4, d.Item5, d.Item6);
                }
            }
        }

        public async Task ReceiveAsync<T>(IMessage<T> message)
        {
            if (message.From == typeof(IClassViewModel))
            {
                if (!(message is ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>> m)) { return; }
                switch (m.Value.Item1)
                {
                    case 0: // Pupil cell double clicked in the report search
                        await GetStudentsInDateRangeAsync(m.Value.Item2, m.Value.Item3, m.Value.Item4);
                        break;

                    case 1: // Class selected
                        await GetStudentsAsync(m.Value.Item2);
                        break;
                }
            }

            if (message.From == typeof(StudentItemViewModel))
            {
                if (!(message is ViewModelMessage<Tuple<int, StudentItemViewModel>> m)) { return; }
                // Only code 1, a change in selection, is handled here. Clear-colour requests
                // arrive through Receive instead.
                if (m.Value.Item1 != 1) { return; }

                // Selection changed: while a detention is booked the selection stays as it is
                if (IsLocked)
                {
                    // For example, if tile A was selected when locked and the user deselects it, A
                    // is set back to selected. An unlocked tile B that is clicked is set back to
                    // unselected. Nothing is broadcast, so the behaviours keep the locked
                    // selection.
                    m.Value.Item2.IsSelected = _lockedSelection.Contains(m.Value.Item2);
                    return;
                }

                // Every selection change outside a lock rebroadcasts the full selection to the
                // behaviours and the report.
                SendSelectedStudents();
            }
        }
    }
}
