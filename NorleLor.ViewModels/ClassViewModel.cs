/*
 * Holds the list of classes and the selected class, loads them through IGetClasses, and tells the
 * student view model about selection changes through the message centre. Every outgoing message is
 * a tuple whose first int is a code the receiver switches on. The constructor subscribes the
 * instance under IClassViewModel, so Receive and ReceiveAsync dispatch on the sender's interface
 * type and then on an int code. A report message with code 0 turns on report mode and stores a
 * date range and the whole-class flag. After that, selection changes send code 3 with that range
 * instead of code 1, until ReleaseFromReportSearch clears the mode.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.VMMessage;

namespace NorleLor.ViewModels
{
    public class ClassViewModel : BaseViewModel, IClassViewModel, IMessageSubscriber
    {
        /// <summary>
        /// Supplies class lists in three ways: synchronous, asynchronous, and filtered by a date
        /// range.
        /// </summary>
        private readonly IGetClasses _getClasses;
        private readonly ISend _sendMessage;
        /// <summary>
        /// Report-mode state is set by the report initialization message. _from and _to are read
        /// later by SelectDateRangeClass, and _wholeClass goes out with every student message.
        /// </summary>
        private bool _inReportMode;
        private DateTime _from;
        private DateTime _to;
        private bool _wholeClass;

        private ObservableCollection<Class> _classes;
        public ObservableCollection<Class> Classes
        {
            get => _classes;
            set
                {
                    if (Equals(_classes, value))
                    {
                        return;
                    }

                    _classes = value;
                    OnPropertyChanged(nameof(Classes));
                }
        }

        /// <summary>
        /// Holds the last non-null selection made outside report mode. After a reload it is matched
        /// by Id rather than by reference, because the reload builds a new collection.
        /// </summary>
        private Class _previousClass;
        /// <summary>
        /// Is true only while GetClassesAsync reassigns SelectedClass, so the setter sends nothing
        /// and one awaited SendAsync goes out instead.
        /// </summary>
        private bool _isAsyncSelectClass;
        private Class _selectedClass;
        public Class SelectedClass
        {
            get => _selectedClass;
            set
            {
                if (Equals(_selectedClass, value))
                {
                    return;
                }

                _selectedClass = value;
                OnPropertyChanged(nameof(SelectedClass));

                // The setter's messaging runs only when the value actually changed, because of the
                // Equals check above.
                if (_isAsyncSelectClass)
                {
                    // Skip
                }
                else 
                {
                    // Outside report mode every change is announced, including a change to null,
                    // which SelectClass turns into code 4.
                    if (!_inReportMode)
                    {
                        if (_selectedClass != null)
                        {
                            _previousClass = value;
                        }
                        SelectClass();
                    }

                    // In report mode only a non-null selection is announced, as code 3 carrying
                    // the stored range.
                    if (_selectedClass != null && _inReportMode)
                    {
                        SelectDateRangeClass();
                    }
                }
            }
        }

        public ClassViewModel(IGetClasses getClasses)
        {
            _getClasses = getClasses;
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            var messageCentre = MessageCentreFactory.GetMessageCentre() as ISubscribe;
            messageCentre.Subscribe(this, typeof(IClassViewModel));
        }

        private async void GetClassesFireAndForget()
        {
            await GetClassesAsync();
        }

        private async Task GetClassesAsync()
        {
            // A call made while a load is already in progress returns without reloading.
            if (IsBusy) { return; }
            IsBusy = true;

            var classesEnumerable = await _getClasses.GetClassesAsync();
            Classes = new ObservableCollection<Class>(classesEnumerable);
            IsBusy = false;

            // The flag is set before SelectedClass is reassigned so that the setter stays silent.
            // Example: if the previous Id is 7 and 7 is still present, it is reselected. If it is
            // gone, the first item is selected. If the list is empty, the selection becomes null
            // and SelectClassAsync sends nothing.
            _isAsyncSelectClass = true;
            if (_previousClass != null)
            {
                var foundClass = Classes.FirstOrDefault(c => c.Id == _previousClass.Id);
                if (foundClass != null)
                {
                    SelectedClass = foundClass;
                }
                else
                {
                    SelectedClass = Classes.FirstOrDefault();
                }
            }
            else
            {
                SelectedClass = Classes.FirstOrDefault();
            }
            await SelectClassAsync();
            _isAsyncSelectClass = false;
        }

        private void GetClasses()
        {
            // Unlike GetClassesAsync, this leaves _isAsyncSelectClass false. Reassigning
            // SelectedClass below therefore sends the setter's message: code 1 or 4 normally, or
            // code 3 in report mode.
            if (IsBusy) { return; }
            IsBusy = true;

            var classesEnumerable = _getClasses.GetClasses();
            Classes = new ObservableCollection<Class>(classesEnumerable);
            IsBusy = false;

            if (_previousClass != null)
            {
                var foundClass = Classes.FirstOrDefault(c => c.Id == _previousClass.Id);
                if (foundClass != null)
                {
                    SelectedClass = foundClass;
                }
                else
                {
                    SelectedClass = Classes.FirstOrDefault();
                }
            }
            else
            {
                SelectedClass = Classes.FirstOrDefault();
            }
        }

        private void GetClassesFromDateRange(DateTime from, DateTime to)
        {
            if (IsBusy) { return; }
            IsBusy = true;

            // The current selection is captured before Classes is replaced, so it can be found
            // again by Id in the date-filtered results.
            var selectedClass = SelectedClass;
            var classesEnumerable = _getClasses.GetClassesByDate(from, to, true);
            Classes = new ObservableCollection<Class>(classesEnumerable);
            IsBusy = false;

            // Becomes null when the selected class is absent from the range. In report mode a
            // non-null match makes the setter send code 3.
            SelectedClass = Classes.FirstOrDefault(c => c.Id == selectedClass.Id);
        }

        /// <summary>
        /// Sends code 1 with the selected class and the stored whole-class flag. With no selection
        /// it sends code 4 with null and true. In both cases the dates are left at
        /// default(DateTime).
        /// </summary>
        private void SelectClass()
        {
            if (SelectedClass != null)
            {
                _sendMessage.Send(new ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>>
                {
                    To = typeof(IStudentViewModel),
                    Value = new Tuple<int, Class, DateTime, DateTime, bool>(1, SelectedClass, new DateTime(), new DateTime(), _wholeClass),
                    From = typeof(IClassViewModel)
                });
            }
            else
            {
                _sendMessage.Send(new ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>>
                {
                    To = typeof(IStudentViewModel),
                    Value = new Tuple<int, Class, DateTime, DateTime, bool>(4, null, new DateTime(), new DateTime(), true),
                    From = typeof(IClassViewModel)
                });
            }
            
        }

        /// <summary>
        /// Awaited counterpart of the code 1 branch of SelectClass. It sends nothing when there is
        /// no selection.
        /// </summary>
        private async Task SelectClassAsync()
        {
            if (SelectedClass == null) { return; }

            await _sendMessage.SendAsync(new ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>>
            {
                To = typeof(IStudentViewModel),
                Value = new Tuple<int, Class, DateTime, DateTime, bool>(1, SelectedClass, new DateTime(), new DateTime(), _wholeClass),
                From = typeof(IClassViewModel)
            });
        }

        /// <summary>
        /// Code 3 carries the range stored by the last report initialization.
        /// </summary>
        private void SelectDateRangeClass()
        {
            _sendMessage.Send(new ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>>
            {
                To = typeof(IStudentViewModel),
                Value = new Tuple<int, Class, DateTime, DateTime, bool>(3, SelectedClass, _from, _to, _wholeClass),
                From = typeof(IClassViewModel)
            });
        }

        /// <summary>
        /// Performs the initial load, which selects a class and awaits the code 1 message.
        /// </summary>
        public async Task SetupAsync()
        {
            await GetClassesAsync();
        }

        /// <summary>
        /// Once the mode is cleared, selection changes send code 1 or 4 again instead of code 3.
        /// </summary>
        public void ReleaseFromReportSearch()
        {
            _inReportMode = false;
        }

        /// <summary>
        /// Each sender type has its own payload type. A payload of the wrong type returns from the
        /// whole method.
        /// </summary>
        public void Receive<T>(IMessage<T> message)
        {
            if (message.From == typeof(IExtendedCompositeViewModel))
            {
                if (!(message is ViewModelMessage<int> m)) { return; }
                switch (m.Value)
                {
                    // Code 0 reloads while keeping report mode. Code 1 first leaves report mode,
                    // so the reselection sends code 1 instead of code 3.
                    case 0:
                        GetClasses();
                        break;

                    case 1:
                        ReleaseFromReportSearch();
                        GetClasses();
                        break;

                    case 2:
                        // Code 2 replies with code 2 only when a class is selected. Otherwise
                        // there is no reply.
                        if (SelectedClass != null)
                        {
                            _sendMessage.Send(new ViewModelMessage<Tuple<int, object>>
                            {
                                To = typeof(IExtendedCompositeViewModel),
                                Value = new Tuple<int, object>(2, null),
                                From = typeof(IClassViewModel)
                            });
                        }

                        break;
                }
            }

            if (message.From == typeof(IClassStudentSetupViewModel))
            {
                if (!(message is ViewModelMessage<Tuple<int>> m)) { return; }
                // Replies with the currently selected class, which may be null.
                if (m.Value.Item1 == 0) // Adding Student Clicked
                {
                    _sendMessage.Send(new ViewModelMessage<Tuple<int, Class>>
                    {
                        To = typeof(IClassStudentSetupViewModel),
                        Value = new Tuple<int, Class>(0, SelectedClass),
                        From = typeof(IClassViewModel)

                    });
                }
            }

            // Select class from report search and produce a report for all classes when wholeClass is true
            if (message.From == typeof(IReportViewModel))
            {
                // All report messages are ignored while nothing is selected.
                if (SelectedClass == null) { return; }
                if (!(message is ViewModelMessage<Tuple<int, DateTime, DateTime, bool>> vm)) { return; }

                switch (vm.Value.Item1)
                {
                    case 0: // Report Initialization
                        // Mode, range and flag are stored before the reload so that the setter, if
                        // it fires, already sends code 3 with the new range. The code 0 message
                        // that follows carries SelectedClass after the reload, which is null if
                        // the class is not in the range.
                        _inReportMode = true;
                        _from = vm.Value.Item2;
                        _to = vm.Value.Item3;
                        _wholeClass = vm.Value.Item4;
                        GetClassesFromDateRange(vm.Value.Item2, vm.Value.Item3);
                        _sendMessage.Send(new ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>>
                        {
                            To = typeof(IStudentViewModel),
                            Value = new Tuple<int, Class, DateTime, DateTime, bool>(0, SelectedClass, vm.Value.Item2, vm.Value.Item3, _wholeClass),
                            From = typeof(IClassViewModel)
                        });
                        break;

                    case 1: // Student Cell Double Clicked
                        // Only the whole-class flag is updated here. The dates are taken from the
                        // message without being stored.
                        _wholeClass = vm.Value.Item4;
                        _sendMessage.Send(new ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>>
                        {
                            To = typeof(IStudentViewModel),
                            Value = new Tuple<int, Class, DateTime, DateTime, bool>(0, SelectedClass, vm.Value.Item2, vm.Value.Item3, _wholeClass),
                            From = typeof(IClassViewModel)
                        });
                        break;

                    case 2: // User Check Box Toggle Event for Whole Class
                        // Code 2 carries the new flag so the student side can react to the
                        // checkbox.
                        _wholeClass = vm.Value.Item4;
                        _sendMessage.Send(new ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>>
                        {
                            To = typeof(IStudentViewModel),
                            Value = new Tuple<int, Class, DateTime, DateTime, bool>(2, SelectedClass, vm.Value.Item2, vm.Value.Item3, _wholeClass),
                            From = typeof(IClassViewModel)
                        });
                        break;
                }
            }
        }

        /// <summary>
        /// Handles only awaited counterparts: composite code 1, report code 1, and star-of-day
        /// requests.
        /// </summary>
        public async Task ReceiveAsync<T>(IMessage<T> message)
        {
            if (message.From == typeof(IExtendedCompositeViewModel))
            {
                if (!(message is ViewModelMessage<int> m)) { return; }
                switch (m.Value)
                {
                    case 1:
                        ReleaseFromReportSearch();
                        await GetClassesAsync();
                        break;
                }
            }
            
            if (message.From == typeof(IReportViewModel))
            {
                if (SelectedClass == null) { return; }
                if (!(message is ViewModelMessage<Tuple<int, DateTime, DateTime, bool>> vm)) { return; }
                if (vm.Value.Item1 == 1)
                {
                    _wholeClass = vm.Value.Item4;
                    await _sendMessage.SendAsync(new ViewModelMessage<Tuple<int, Class, DateTime, DateTime, bool>>
                    {
                        To = typeof(IStudentViewModel),
                        Value = new Tuple<int, Class, DateTime, DateTime, bool>(0, SelectedClass, vm.Value.Item2, vm.Value.Item3, _wholeClass),
                        From = typeof(IClassViewModel)
                    }); ;
                }
            }

            // Any int payload from the star-of-day view model is answered with the selected class.
            if (message.From == typeof(IStarOfDayViewModel))
            {
                if (SelectedClass == null) { return; }
                if (!(message is ViewModelMessage<int> vm)) { return; }

                await _sendMessage.SendAsync(new ViewModelMessage<Class>
                {
                    From = typeof(IClassViewModel),
                    To = typeof(IStarOfDayViewModel),
                    Value = SelectedClass
                });
            }
        }

    }
}
