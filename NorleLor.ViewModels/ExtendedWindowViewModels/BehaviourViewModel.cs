/*
 * Drives a step-by-step picker that goes from behaviour to detention group, then to a weekday
 * date, then to lunch or afternoon, and talks to other view models only through the message
 * centre. A message from the extended composite view model supplies the category and class, which
 * starts the behaviour load, and a message from the student view model supplies the student list
 * and class. Each finished choice sends a tuple to the student view model and then clears the
 * finished steps. If KeepOpenOnSelection is false it also clears the category and sends the close
 * message. The async loads share the IsBusy guard, so a selection made during a load is dropped,
 * not queued.
 */
using DelegateCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using NorleLor.Logic.DetentionManagement.Interfaces;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.ItemViewModels;
using NorleLor.ViewModels.VMMessage;

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    /// <summary>
    /// Registered in the constructor under IBehaviourViewModel, so messages addressed to that
    /// interface arrive in Receive.
    /// </summary>
    public class BehaviourViewModel : BaseViewModel, IBehaviourViewModel, IMessageSubscriber
    {
        private readonly IGetBehaviours _behaviourManager;
        private readonly IGetPupilBookedDetentions _bookedDetentionManager;
        private readonly IGetImage _getImage;
        private readonly ISend _sendMessage;

        /// <summary>
        /// Set only by Receive from the student view model; read when a day-selection group is
        /// chosen, to collect the ids of the selected pupils.
        /// </summary>
        private IEnumerable<StudentItemViewModel> _students;
        /// <summary>
        /// Can come from either sender in Receive; its CohortId narrows the behaviour load, so it
        /// must be set before a category message triggers that load.
        /// </summary>
        private Class _selectedClass;

        //Display control properties
        private bool showDetentionGroups;
        private bool showAvailableDays;
        private bool showLunchAfternoon;
        /// <summary>
        /// When true, a finished choice clears the group, date and time steps but keeps the
        /// category, so another behaviour can be picked. Close and the outermost step of
        /// CloseBehaviours set it back to false.
        /// </summary>
        private bool keepOpenOnSelection;

        private BehaviourCategory selectedBehaviourCategory;
        private List<BehaviourItemViewModel> behaviours;
        private BehaviourItemViewModel _selectedBehaviour;
        private IEnumerable<DetentionSelectableDateViewModel> availableDates;
        private DetentionSelectableDateViewModel _selectedDate;
        /// <summary>
        /// DateTime.MinValue means no week is shown. After GenerateSelectableDays has been
        /// enumerated it points at the Saturday after the week it produced, which the calendar
        /// commands use as their reference.
        /// </summary>
        private DateTime _selectDaysStartingDate = DateTime.MinValue;
        private IEnumerable<string> lunchOrAfternoonSelections;
        private string _selectedLunchAfternoon;
        private IEnumerable<DetentionGroupViewModel> detentionGroups;
        private DetentionGroupViewModel _selectedDetentionGroup;
        /// <summary>
        /// Dates that are shown as unavailable. They are filled only when the school disallows
        /// multiple detentions, and emptied when the day step is backed out of.
        /// </summary>
        private IEnumerable<DateTime> notAvailableDates = Array.Empty<DateTime>();

        public bool ShowDetentionGroups
        {
            get => showDetentionGroups;
            private set
            {
                // Every setter in this class returns early on an unchanged value, so bindings get
                // no redundant change notifications.
                if (showDetentionGroups == value) return;
                showDetentionGroups = value;
                OnPropertyChanged();
            }
        }

        public bool ShowAvailableDays
        {
            get => showAvailableDays;
            private set
            {
                if (showAvailableDays == value) return;
                showAvailableDays = value;
                OnPropertyChanged();
            }
        }

        public bool ShowLunchAfternoon
        {
            get => showLunchAfternoon;
            private set
            {
                if (showLunchAfternoon == value) return;
                showLunchAfternoon = value;
                OnPropertyChanged();
            }
        }

        public bool KeepOpenOnSelection
        {
            get => keepOpenOnSelection;
            set
            {
                if (keepOpenOnSelection == value) return;
                keepOpenOnSelection = value;
                OnPropertyChanged();
            }
        }

        public BehaviourCategory SelectedBehaviourCategory
        {
            get => selectedBehaviourCategory;
            private set
            {
                if (Equals(selectedBehaviourCategory, value)) return;
                selectedBehaviourCategory = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Behaviours in the selected Behaviour Category</summary>
        public List<BehaviourItemViewModel> Behaviours
        {
            get => behaviours;
            private set
            {
                if (Equals(behaviours, value)) return;
                behaviours = value;
                OnPropertyChanged();
            }
        }

        public BehaviourItemViewModel SelectedBehaviour
        {
            get => _selectedBehaviour;
            set
            {
                if (Equals(_selectedBehaviour, value)) return;
                _selectedBehaviour = value;
                OnPropertyChanged();

                // The reset paths assign null here, and null must not start another selection;
                // only a real behaviour moves the picker on.
                if (_selectedBehaviour != null)
                {
                    // A detention behaviour needs a group (and maybe a date) first, while any
                    // other behaviour is sent straight away.
                    if (_selectedBehaviour.Behaviour.IsDetention)
                        GetDetentionGroupsFireAndForget(_selectedBehaviour);
                    else
                        OnSelectBehaviour(_selectedBehaviour);
                }
            }
        }

        /// <summary>Available dates for detention group</summary>
        public IEnumerable<DetentionSelectableDateViewModel> AvailableDates
        {
            get => availableDates;
            private set
            {
                if (Equals(availableDates, value)) return;
                availableDates = value;
                OnPropertyChanged();
            }
        }

        public DetentionSelectableDateViewModel SelectedDate
        {
            get => _selectedDate;
            set
            {
                if (Equals(_selectedDate, value)) return;
                _selectedDate = value;
                OnPropertyChanged();

                if (value != null && value.Date != DateTime.MinValue)
                {
                    // Placeholder MinValue dates, days before today's UTC date and booked days can
                    // still be highlighted, but only a current or future available day advances
                    // the picker.
                    if (!(value.Date < DateTime.UtcNow.Date) && value.IsAvailable) OnSelectedGroupDate(value.Date);
                }
            }
        }

        /// <summary>Lunch or Afternoon selection</summary>
        public IEnumerable<string> LunchOrAfternoonSelections
        {
            get => lunchOrAfternoonSelections;
            private set
            {
                if (Equals(lunchOrAfternoonSelections, value)) return;
                lunchOrAfternoonSelections = value;
                OnPropertyChanged();
            }
        }

        public string SelectedLunchAfternoon
        {
            get => _selectedLunchAfternoon;
            set
            {
                if (string.Equals(_selectedLunchAfternoon, value, StringComparison.Ordinal)) return;
                _selectedLunchAfternoon = value;
                OnPropertyChanged();
                // The resets assign null, which must not be treated as a choice.
                if (value != null) OnTimeOfDaySelected(value);
            }
        }

        /// <summary>Detention groups the behaviour might be in/needing to attend if applicable</summary>
        public IEnumerable<DetentionGroupViewModel> DetentionGroups
        {
            get => detentionGroups;
            private set
            {
                if (Equals(detentionGroups, value)) return;
                detentionGroups = value;
                OnPropertyChanged();
            }
        }

        public DetentionGroupViewModel SelectedDetentionGroup
        {
            get => _selectedDetentionGroup;
            set
            {
                if (Equals(_selectedDetentionGroup, value)) return;
                _selectedDetentionGroup = value;
                OnPropertyChanged();

                // Null comes from the resets and is ignored, as in the other selection setters.
                if (_selectedDetentionGroup != null) OnSelectDetentionGroup(_selectedDetentionGroup);
            }
        }

        public BehaviourViewModel(IGetBehaviours behaviourManager, IGetImage getImage,
            IGetPupilBookedDetentions bookedDetentionManager)
        {
            _behaviourManager = behaviourManager;
            _getImage = getImage;
            _bookedDetentionManager = bookedDetentionManager;

            // The message centre object must also implement ISubscribe, since it is cast to that
            // interface to register this view model.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            ((ISubscribe)_sendMessage).Subscribe(this, typeof(IBehaviourViewModel));

            // Each execution goes back one level of the picker rather than closing everything.
            CloseBehavioursCommand = new Command(CloseBehaviours);
            CalendarLeftCommand = new Command(() =>
            {
                // No week has been generated yet, so there is nothing to move from.
                if (_selectDaysStartingDate == DateTime.MinValue) return;

                //Move back a week without going before the week of today
                _selectDaysStartingDate = _selectDaysStartingDate.AddDays(-14);
                // Example: today Wed 12, week Mon 17–Fri 21 shown, pointer Sat 22. Minus 14 gives
                // Sat 8, which is not before Wed 5, so generation goes to Mon 10. From Sat 15 it
                // would become Sat 1, which is before Wed 5, so it is clamped to today and the
                // current week is shown again.
                if (_selectDaysStartingDate < DateTime.UtcNow.Date.AddDays(-7))
                    _selectDaysStartingDate = DateTime.UtcNow.Date;

                AvailableDates = GenerateSelectableDays()
                    .OrderBy(d => d.Date.DayOfWeek);
            });
            CalendarRightCommand = new Command(() =>
            {
                // No date arithmetic is needed here, because the pointer already sits on the
                // Saturday after the shown week, and generation rolls it forward to the next
                // Monday.
                if (_selectDaysStartingDate == DateTime.MinValue) return;

                AvailableDates = GenerateSelectableDays()
                    .OrderBy(d => d.Date.DayOfWeek);
            });
        }

        public ICommand CloseBehavioursCommand
        {
            get => closeBehavioursCommand;
            private set
            {
                if (Equals(closeBehavioursCommand, value)) return;
                closeBehavioursCommand = value;
                OnPropertyChanged();
            }
        } private ICommand closeBehavioursCommand;
        public ICommand CalendarLeftCommand { get => calendarLeftCommand; private set { if (Equals(calendarLeftCommand, value)) return; calendarLeftCommand = value; OnPropertyChanged(); } } private ICommand calendarLeftCommand;
        public ICommand CalendarRightCommand { get => calendarRightCommand; private set { if (Equals(calendarRightCommand, value)) return; calendarRightCommand = value; OnPropertyChanged(); } } private ICommand calendarRightCommand;

        /// <summary>
        /// Loads the active behaviours for the selected category and cohort, ordered by Order, into
        /// item view models tinted with the category colour. If the load fails, busy is cleared and
        /// the previous list stays on screen.
        /// </summary>
        private async void GetBehavioursFireAndForget()
        {
            if (SelectedBehaviourCategory == null) return;

            // A second category message that arrives during a load is ignored rather than queued.
            if (IsBusy) return;
            IsBusy = true;

            IEnumerable<Behaviour> behaviours;
            try
            {
                behaviours = await this._behaviourManager.GetActiveBehavioursAsync(SelectedBehaviourCategory.Id,
                    _selectedClass.CohortId);
            }
            catch (Exception)
            {
                IsBusy = false;
                return;
            }

            var tempBehaviours = new List<BehaviourItemViewModel>();

            //Order and create VM
            foreach (var behaviour in behaviours.OrderBy(b => b.Order))
                tempBehaviours.Add(new BehaviourItemViewModel
                {
                    Colour = SelectedBehaviourCategory.Colour,
                    Behaviour = behaviour,
                    Image = string.IsNullOrWhiteSpace(behaviour.Icon)
                        ? null
                        : _getImage.GetBehaviourIcon(behaviour.Icon)
                });

            //Show data
            Behaviours = tempBehaviours;

            IsBusy = false;
        }

        /// <summary>
        /// Loads the detention groups for a detention behaviour. An empty result means a standard
        /// detention, which is sent at once. Otherwise the groups are shown, ordered by Order and
        /// tinted with the behaviour's colour.
        /// </summary>
        private async void GetDetentionGroupsFireAndForget(BehaviourItemViewModel selectedItem)
        {
            if (IsBusy) return;
            IsBusy = true;

            var groups = await this._behaviourManager.GetDetentionGroupsAsync(selectedItem.Behaviour.Id);

            //Check for standard detention
            if (!groups.Any())
            {
                // Busy is cleared first because OnSelectStandardDetentionGroup returns without
                // doing anything while IsBusy is true.
                IsBusy = false;
                OnSelectStandardDetentionGroup(selectedItem);
                return;
            }

            var tempGroups = new List<DetentionGroupViewModel>();

            //Order and create VM
            tempGroups.AddRange(groups.OrderBy(d => d.Order)
                .Select(i => new DetentionGroupViewModel
                {
                    DetentionGroup = i,
                    Colour = SelectedBehaviour.Colour,
                    Image = string.IsNullOrWhiteSpace(i.Icon)
                        ? null
                        : _getImage.GetBehaviourIcon(i.Icon)
                }));

            //Tell students to lock for detention assigning
            _sendMessage.Send(new ViewModelMessage<int>
            {
                To = typeof(IStudentViewModel),
                Value = 0,
                From = typeof(IBehaviourViewModel)
            });

            //Show data
            DetentionGroups = tempGroups;

            IsBusy = false;
            // The group panel is revealed only after the list is assigned and busy is cleared, so
            // a group can be selected as soon as it appears.
            ShowDetentionGroups = true;
        }

        /// <summary>
        /// Sends the behaviour, its category and the keep-open flag to the student view model. It
        /// reads SelectedBehaviour, which holds the same item the setter passed in.
        /// </summary>
        private void OnSelectBehaviour(BehaviourItemViewModel behaviourVM)
        {
            if (IsBusy) return;

            // Sent before the resets below, because the tuple reads the selected properties that
            // those resets set to null.
            _sendMessage.Send(new ViewModelMessage<Tuple<Behaviour, BehaviourCategory, bool>>
            {
                To = typeof(IStudentViewModel),
                Value = new Tuple<Behaviour, BehaviourCategory, bool>(SelectedBehaviour.Behaviour,
                    SelectedBehaviourCategory, KeepOpenOnSelection),
                From = typeof(IBehaviourViewModel)
            });

            if (KeepOpenOnSelection == false)
            {
                SelectedBehaviourCategory = null;
                SelectedBehaviour = null;

                CloseBehaviours();
            }
            else
            {
                // The category list stays visible; only the behaviour selection and any group
                // panel are cleared.
                SelectedBehaviour = null;

                ShowDetentionGroups = false;
                DetentionGroups = null;
            }
        }

        /// <summary>
        /// A behaviour with no groups is sent with a null group, a MinValue date and a false
        /// afternoon flag.
        /// </summary>
        private void OnSelectStandardDetentionGroup(BehaviourItemViewModel selected)
        {
            if (IsBusy) return;

            _sendMessage.Send(new ViewModelMessage<Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory, DateTime
                , bool>>
            {
                To = typeof(IStudentViewModel),
                Value = new Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory, DateTime, bool>(null,
                    SelectedBehaviour.Behaviour,
                    SelectedBehaviourCategory, DateTime.MinValue, false),
                From = typeof(IBehaviourViewModel)
            });

            SelectedBehaviour = null;
            DetentionGroups = null;
            ShowDetentionGroups = false;
            // Clearing the week pointer makes the next date grid start again from today.
            _selectDaysStartingDate = DateTime.MinValue;

            if (KeepOpenOnSelection == false)
            {
                SelectedBehaviourCategory = null;

                //Close Behaviours list and clean VM
                Close();
            }
        }

        /// <summary>
        /// A day-selection group opens the date grid under a lock overlay. Any other group is sent
        /// at once with a MinValue date, and the group, behaviour and week are reset.
        /// </summary>
        private async void OnSelectDetentionGroup(DetentionGroupViewModel detentionVM)
        {
            if (IsBusy) return;

            if (detentionVM.DetentionGroup.IsDaySelection)
            {
                var pupilsIds = _students.Where(s => s.IsSelected)
                    .Select(s => s.Student.Id);

                // The matching HideLockOverlay is sent from the day-step branch of
                // CloseBehaviours.
                ShowLockOverlay();
                if (!await _bookedDetentionManager.GetIsSchoolAllowedMultipleDetentionsAsync())
                {
                    // Both booked-date sources are concatenated; a date in both is harmless
                    // because availability only tests membership.
                    var localDates = await this._bookedDetentionManager.GetPupilsBookedDetentionDatesFromLocalDataAsync(
                        pupilsIds, SelectedDetentionGroup.DetentionGroup.Id);
                    var sevenDayDates = await this._bookedDetentionManager.GetPupilsBookedDetentionDatesAsync(pupilsIds,
                        SelectedDetentionGroup.DetentionGroup.Id);

                    // Left unchanged when the school allows multiple detentions.
                    notAvailableDates = sevenDayDates.Concat(localDates);
                }

                // GenerateSelectableDays is lazy, so the week pointer moves only when the bound
                // view enumerates AvailableDates, and again on each later enumeration. Ordering by
                // DayOfWeek keeps Monday to Friday in that order.
                AvailableDates = GenerateSelectableDays()
                    .OrderBy(d => d.Date.DayOfWeek);

                ShowAvailableDays = true;
            }
            else
            {
                _sendMessage.Send(new ViewModelMessage<Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory,
                    DateTime, bool>>
                {
                    To = typeof(IStudentViewModel),
                    Value = new Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory, DateTime, bool>(
                        SelectedDetentionGroup.DetentionGroup,
                        SelectedBehaviour.Behaviour,
                        SelectedBehaviourCategory, DateTime.MinValue, false),
                    From = typeof(IBehaviourViewModel)
                });

                // Assigning null to the selection properties triggers no further selection, so
                // this reset cannot re-enter the send logic.
                SelectedDetentionGroup = null;
                SelectedBehaviour = null;
                DetentionGroups = null;
                ShowDetentionGroups = false;
                _selectDaysStartingDate = DateTime.MinValue;

                if (KeepOpenOnSelection == false)
                {
                    SelectedBehaviourCategory = null;

                    Close();
                }
            }
        }

        /// <summary>
        /// A date for a group that also needs a time of day moves on to the lunch/afternoon step.
        /// Otherwise a six-item tuple with the date, a false afternoon flag and the keep-open flag
        /// is sent, and every step is reset.
        /// </summary>
        private void OnSelectedGroupDate(DateTime selectedDate)
        {
            if (IsBusy) return;

            //Handle Lunch/Afternoon selections
            if (SelectedDetentionGroup.DetentionGroup.IsLunchAfternoonSelection)
            {
                // OnTimeOfDaySelected turns the chosen string into the afternoon flag by matching
                // "Afternoon" exactly, so these labels and that comparison must stay in step.
                LunchOrAfternoonSelections = new[] {"Lunch", "Afternoon"};
                ShowAvailableDays = false;
                ShowLunchAfternoon = true;
            }
            else
            {
                _sendMessage.Send(new ViewModelMessage<Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory,
                    DateTime, bool, bool>>
                {
                    To = typeof(IStudentViewModel),
                    Value = new Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory, DateTime, bool, bool>(
                        SelectedDetentionGroup.DetentionGroup,
                        SelectedBehaviour.Behaviour,
                        SelectedBehaviourCategory, selectedDate, false, KeepOpenOnSelection),
                    From = typeof(IBehaviourViewModel)
                });

                // The resets run after the send because the tuple reads SelectedBehaviour and
                // SelectedDetentionGroup.
                SelectedBehaviour = null;
                SelectedDetentionGroup = null;
                DetentionGroups = null;
                ShowDetentionGroups = false;
                ShowAvailableDays = false;
                AvailableDates = null;
                SelectedDate = null;
                _selectDaysStartingDate = DateTime.MinValue;

                if (KeepOpenOnSelection == false)
                {
                    SelectedBehaviourCategory = null;

                    Close();
                }
            }
        }

        /// <summary>
        /// Sends the group, behaviour, category, chosen date and an afternoon flag that is true
        /// only for "Afternoon", then clears every step. Unlike the other senders it has no IsBusy
        /// check.
        /// </summary>
        private void OnTimeOfDaySelected(string timeOfDay)
        {
            _sendMessage.Send(new ViewModelMessage<Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory
                , DateTime, bool>>
            {
                To = typeof(IStudentViewModel),
                Value = new Tuple<BehaviourDetentionGroup, Behaviour, BehaviourCategory, DateTime, bool>(
                    SelectedDetentionGroup.DetentionGroup,
                    SelectedBehaviour.Behaviour,
                    SelectedBehaviourCategory, SelectedDate.Date, timeOfDay == "Afternoon"),
                From = typeof(IBehaviourViewModel)
            });

            SelectedBehaviour = null;
            DetentionGroups = null;
            SelectedDetentionGroup = null;
            ShowDetentionGroups = false;
            ShowAvailableDays = false;
            ShowLunchAfternoon = false;
            AvailableDates = null;
            SelectedDate = null;
            LunchOrAfternoonSelections = null;
            // SelectedLunchAfternoon ignores null, so this reset does not call back into this
            // method.
            SelectedLunchAfternoon = null;
            _selectDaysStartingDate = DateTime.MinValue;

            if (KeepOpenOnSelection == false)
            {
                SelectedBehaviourCategory = null;

                Close();
            }
        }

        /// <summary>
        /// Example: today Sat 15 rolls forward to Mon 17 and yields 17–21. Today Wed 12 rolls back
        /// to Mon 10 and yields 10–14, where 10 and 11 are past days that SelectedDate refuses.
        /// Either way the pointer ends on the following Saturday.
        /// </summary>
        private IEnumerable<DetentionSelectableDateViewModel> GenerateSelectableDays()
        {
            if (_selectDaysStartingDate == DateTime.MinValue) _selectDaysStartingDate = DateTime.UtcNow.Date;

            while (_selectDaysStartingDate.DayOfWeek == DayOfWeek.Saturday ||
                   _selectDaysStartingDate.DayOfWeek == DayOfWeek.Sunday)
                _selectDaysStartingDate = _selectDaysStartingDate.AddDays(1);

            while (_selectDaysStartingDate.DayOfWeek != DayOfWeek.Monday)
                _selectDaysStartingDate = _selectDaysStartingDate.AddDays(-1);

            var count = 0;
            while (count < 5)
            {
                //Skip saturday and sunday
                if (_selectDaysStartingDate.DayOfWeek == DayOfWeek.Saturday ||
                    _selectDaysStartingDate.DayOfWeek == DayOfWeek.Sunday)
                    _selectDaysStartingDate = _selectDaysStartingDate.AddDays(1)
                        .Date;
                else
                {
                    // A day is available unless it appears in notAvailableDates, compared by date
                    // only.
                    yield return new DetentionSelectableDateViewModel(_selectDaysStartingDate.Date,
                        !notAvailableDates.Contains(_selectDaysStartingDate.Date));
                    _selectDaysStartingDate = _selectDaysStartingDate.AddDays(1);
                    count++;
                }
            }
        }

        /// <summary>
        /// Goes back one level. From the time step it returns to the day grid. From the day grid it
        /// returns to the groups, drops the unavailable dates and hides the overlay. From the
        /// groups it returns to the behaviour list. At the top it clears keep-open and closes the
        /// panel.
        /// </summary>
        private void CloseBehaviours()
        {
            if (ShowLunchAfternoon)
            {
                ShowLunchAfternoon = false;
                LunchOrAfternoonSelections = null;
                SelectedLunchAfternoon = null;
                ShowAvailableDays = true;
                SelectedDate = null;
                _selectDaysStartingDate = DateTime.MinValue;
            }
            else if (ShowAvailableDays)
            {
                AvailableDates = null;
                ShowAvailableDays = false;
                SelectedDate = null;
                SelectedDetentionGroup = null;
                _selectDaysStartingDate = DateTime.MinValue;
                notAvailableDates = Array.Empty<DateTime>();
                HideLockOverlay();
            }
            else if (ShowDetentionGroups)
            {
                ShowDetentionGroups = false;
                DetentionGroups = null;
                SelectedBehaviour = null;
                _selectDaysStartingDate = DateTime.MinValue;
            }
            else
            {
                KeepOpenOnSelection = false;
                Close();
            }
        }

        /// <summary>
        /// Resets the week pointer and keep-open, then tells the composite view model to close. The
        /// picker's own selections are cleared by the callers, not here.
        /// </summary>
        private void Close()
        {
            _selectDaysStartingDate = DateTime.MinValue;
            if (KeepOpenOnSelection)
                KeepOpenOnSelection = false;

            _sendMessage.Send(new ViewModelMessage<int>
            {
                To = typeof(IExtendedCompositeViewModel),
                Value = 1,
                From = typeof(IBehaviourViewModel)
            });
        }

        private void ShowLockOverlay()
        {
            _sendMessage.Send(new ViewModelMessage<int>
            {
                To = typeof(IStudentViewModel),
                Value = 1,
                From = typeof(IBehaviourViewModel)
            });
        }

        private void HideLockOverlay()
        {
            _sendMessage.Send(new ViewModelMessage<int>
            {
                To = typeof(IStudentViewModel),
                Value = 2,
                From = typeof(IBehaviourViewModel)
            });
        }

        /// <summary>
        /// Clears every step from the time of day back to the behaviour, innermost first. It leaves
        /// the category, the behaviour list, keep-open and the unavailable dates as they are.
        /// </summary>
        public void CleanVM()
        {
            ShowLunchAfternoon = false;
            LunchOrAfternoonSelections = null;
            SelectedLunchAfternoon = null;
            _selectDaysStartingDate = DateTime.MinValue;
            AvailableDates = null;
            ShowAvailableDays = false;
            SelectedDate = null;
            SelectedDetentionGroup = null;
            ShowDetentionGroups = false;
            DetentionGroups = null;
            SelectedBehaviour = null;
        }

        /// <summary>
        /// Routes messages by sender type. The composite branch tests the value type, while the
        /// student branch tests the message type, so its payload must come in a ViewModelMessage.
        /// Messages from any other sender, or with a different payload, are ignored.
        /// </summary>
        public void Receive<T>(IMessage<T> message)
        {
            if (message.From == typeof(IExtendedCompositeViewModel))
            {
                if (!(message.Value is Tuple<BehaviourCategory, Class> messageArgs))
                    return;

                SelectedBehaviourCategory = messageArgs.Item1;
                _selectedClass = messageArgs.Item2;

                // Setting the category alone does not load anything; this call starts the load
                // once the class is also set.
                GetBehavioursFireAndForget();
            }
            else if (message.From == typeof(IStudentViewModel))
            {
                if (!(message is ViewModelMessage<Tuple<IEnumerable<StudentItemViewModel>, Class>> messageArgs))
                    return;

                _students = messageArgs.Value.Item1;
                _selectedClass = messageArgs.Value.Item2;
            }
        }

        /// <summary>
        /// All message handling is synchronous in Receive, so the async path completes at once.
        /// </summary>
        public Task ReceiveAsync<T>(IMessage<T> message)
        {
            return Task.CompletedTask;
        }
    }
}
