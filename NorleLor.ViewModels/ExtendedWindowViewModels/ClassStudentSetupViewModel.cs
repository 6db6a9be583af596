/*
 * Edits the local classes and their pupils for the setup panel. Choosing a class through
 * SelectedClass reloads its stored pupils and drops any pending changes. Name edits, additions,
 * updates and removals are then held in Pupils and in the two pending lists, and IsEdited flags
 * them. SaveAsync writes the class first, then new, edited and removed pupils, and reloads
 * everything through GetClassesAsync. The view model talks to the class list and the extended pane
 * through the message centre: SelectClass asks IClassViewModel for its class, and Receive takes
 * the answer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DelegateCommand;
using NorleLor.Logic.Excel;
using NorleLor.Logic.Functions.Interfaces;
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
    /// The local class and pupil setup: a class is added or renamed, and its pupils added (typed or imported from a spreadsheet),
    /// renamed or removed; the changes are kept until they are saved. Deleting a class and the demo class take effect at once.
    /// </summary>
    public class ClassStudentSetupViewModel : BaseViewModel, IClassStudentSetupViewModel, IMessageSubscriber
    {
        #region Fields
        /// <summary>
        /// Demo pupils get only a first name; their middle and last names are stored empty.
        /// </summary>
        private static readonly string[] DEMO_PUPILS = { "Alex", "Sam", "Charlie", "Jo", "Max", "Robin" };

        private readonly IAddClass _addClass;
        private readonly IEditClass _editClass;
        private readonly IDeleteClass _deleteClass;
        private readonly IGetClasses _getClasses;
        private readonly IAddStudent _addStudent;
        private readonly IEditStudent _editStudent;
        private readonly IDeleteStudent _deleteStudent;
        private readonly IGetStudents _getStudents;
        private readonly ISend _sendMessage;
        private bool _isEdited;
        private IEnumerable<Class> _classes;
        private Class _selectedClass;
        private string _className;
        private ObservableCollection<Student> _pupils;
        private Student _selectedPupil;
        private string _firstName;
        private string _middleNames;
        private string _lastName;
        /// <summary>
        /// Pending renames of pupils already stored; each entry is the replacement object that also
        /// sits in Pupils, so a later edit or removal can find it by reference.
        /// </summary>
        private readonly List<Student> _pupilsToEdit = new List<Student>();
        /// <summary>
        /// Stored pupils removed from the list, deleted in one call on save; pupils with no id are
        /// never queued here because they were never stored.
        /// </summary>
        private readonly List<Student> _pupilsToRemove = new List<Student>();
        private ICommand _newClassCommand;
        private ICommand _deleteClassCommand;
        private ICommand _addPupilCommand;
        private ICommand _updatePupilCommand;
        private ICommand _removePupilCommand;
        private ICommand _importPupilsCommand;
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

        public IEnumerable<Class> Classes
        {
            get
            {
                return _classes;
            }
            private set
            {
                if (Equals(_classes, value))
                    return;

                _classes = value;
                OnPropertyChanged("Classes");
            }
        }

        /// <summary>
        /// The class being set up; null while a new class is set up.
        /// </summary>
        public Class SelectedClass
        {
            get
            {
                return _selectedClass;
            }
            set
            {
                if (Equals(_selectedClass, value))
                    return;

                _selectedClass = value;
                OnPropertyChanged("SelectedClass");

                // Any selection change, including to null for a new class, reloads from storage
                // and so discards unsaved changes.
                GetPupilsFireAndForget();
            }
        }

        /// <summary>
        /// The name of the class: a new name renames the selected class, or names the new class.
        /// </summary>
        public string ClassName
        {
            get
            {
                return _className;
            }
            set
            {
                if (string.Equals(_className, value, StringComparison.Ordinal))
                    return;

                // Only a user edit goes through here; GetPupilsAsync writes the field directly so
                // that loading a class does not mark it edited.
                _className = value;
                OnPropertyChanged("ClassName");
                IsEdited = true;
            }
        }

        /// <summary>
        /// The pupils of the class; those not saved yet have no id.
        /// </summary>
        public ObservableCollection<Student> Pupils
        {
            get
            {
                return _pupils;
            }
            private set
            {
                if (Equals(_pupils, value))
                    return;

                _pupils = value;
                OnPropertyChanged("Pupils");
            }
        }

        public Student SelectedPupil
        {
            get
            {
                return _selectedPupil;
            }
            set
            {
                if (Equals(_selectedPupil, value))
                    return;

                _selectedPupil = value;
                OnPropertyChanged("SelectedPupil");

                // Copies the chosen pupil into the edit fields, or clears them when the selection
                // is cleared.
                FirstName = value?.FirstName;
                MiddleNames = value?.MiddleNames;
                LastName = value?.LastName;
            }
        }

        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                if (string.Equals(_firstName, value, StringComparison.Ordinal))
                    return;

                _firstName = value;
                OnPropertyChanged("FirstName");
            }
        }

        public string MiddleNames
        {
            get
            {
                return _middleNames;
            }
            set
            {
                if (string.Equals(_middleNames, value, StringComparison.Ordinal))
                    return;

                _middleNames = value;
                OnPropertyChanged("MiddleNames");
            }
        }

        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                if (string.Equals(_lastName, value, StringComparison.Ordinal))
                    return;

                _lastName = value;
                OnPropertyChanged("LastName");
            }
        }
        #endregion

        #region Constructor
        public ClassStudentSetupViewModel(IAddClass addClass, IEditClass editClass, IDeleteClass deleteClass, IGetClasses getClasses,
            IAddStudent addStudent, IEditStudent editStudent, IDeleteStudent deleteStudent, IGetStudents getStudents)
        {
            _addClass = addClass;
            _editClass = editClass;
            _deleteClass = deleteClass;
            _getClasses = getClasses;
            _addStudent = addStudent;
            _editStudent = editStudent;
            _deleteStudent = deleteStudent;
            _getStudents = getStudents;
            // Subscribes under the interface type, so messages sent To IClassStudentSetupViewModel
            // reach Receive.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            ((ISubscribe)_sendMessage).Subscribe(this, typeof(IClassStudentSetupViewModel));

            Pupils = new ObservableCollection<Student>();

            NewClassCommand = new Command(OnNewClass);
            DeleteClassCommand = new Command(OnDeleteClassFireAndForget);
            AddPupilCommand = new Command(OnAddPupil);
            UpdatePupilCommand = new Command(OnUpdatePupil);
            RemovePupilCommand = new Command(OnRemovePupil);
            ImportPupilsCommand = new Command(OnImportPupils);
        }
        #endregion

        #region Command Properties
        public ICommand NewClassCommand
        {
            get
            {
                return _newClassCommand;
            }
            private set
            {
                if (Equals(_newClassCommand, value))
                    return;

                _newClassCommand = value;
                OnPropertyChanged("NewClassCommand");
            }
        }

        public ICommand DeleteClassCommand
        {
            get
            {
                return _deleteClassCommand;
            }
            private set
            {
                if (Equals(_deleteClassCommand, value))
                    return;

                _deleteClassCommand = value;
                OnPropertyChanged("DeleteClassCommand");
            }
        }

        public ICommand AddPupilCommand
        {
            get
            {
                return _addPupilCommand;
            }
            private set
            {
                if (Equals(_addPupilCommand, value))
                    return;

                _addPupilCommand = value;
                OnPropertyChanged("AddPupilCommand");
            }
        }

        public ICommand UpdatePupilCommand
        {
            get
            {
                return _updatePupilCommand;
            }
            private set
            {
                if (Equals(_updatePupilCommand, value))
                    return;

                _updatePupilCommand = value;
                OnPropertyChanged("UpdatePupilCommand");
            }
        }

        public ICommand RemovePupilCommand
        {
            get
            {
                return _removePupilCommand;
            }
            private set
            {
                if (Equals(_removePupilCommand, value))
                    return;

                _removePupilCommand = value;
                OnPropertyChanged("RemovePupilCommand");
            }
        }

        /// <summary>
        /// Imports the pupils of a spreadsheet; the parameter is the file name the view has chosen.
        /// </summary>
        public ICommand ImportPupilsCommand
        {
            get
            {
                return _importPupilsCommand;
            }
            private set
            {
                if (Equals(_importPupilsCommand, value))
                    return;

                _importPupilsCommand = value;
                OnPropertyChanged("ImportPupilsCommand");
            }
        }
        #endregion

        #region Command Methods
        private void OnNewClass()
        {
            SelectedClass = null;
        }

        private async void OnDeleteClassFireAndForget()
        {
            // IsBusy stops a second delete while the first is running; there is nothing to delete
            // while a new class is being set up.
            if (IsBusy || SelectedClass == null)
                return;

            IsBusy = true;
            // Takes effect at once, without SaveAsync, and does not depend on IsEdited.
            await _deleteClass.DeleteAsync(SelectedClass.Id);
            IsBusy = false;

            // Guid.Empty matches no class, so nothing is selected afterwards and the panel falls
            // back to a new, empty class.
            await GetClassesAsync(Guid.Empty);
            // The extended pane refreshes the class list on any message from this view model.
            _sendMessage.Send(new ViewModelMessage<int> { To = typeof(IExtendedCompositeViewModel), Value = 0, From = typeof(IClassStudentSetupViewModel) });
        }

        private void OnAddPupil()
        {
            // A pupil needs at least a first name; middle and last names may be null and stay
            // null.
            if (string.IsNullOrWhiteSpace(FirstName))
                return;

            // No id is set, which marks the pupil as new until SaveAsync adds it to storage.
            Pupils.Add(new Student { FirstName = FirstName.Trim(), MiddleNames = MiddleNames?.Trim(), LastName = LastName?.Trim() });
            SelectedPupil = null;
            IsEdited = true;
        }

        private void OnUpdatePupil()
        {
            if (SelectedPupil == null || string.IsNullOrWhiteSpace(FirstName))
                return;

            var index = Pupils.IndexOf(SelectedPupil);
            // A new object replaces the old one instead of changing it, so the collection raises a
            // replace and the row updates.
            var pupil = new Student { Id = SelectedPupil.Id, FirstName = FirstName.Trim(), MiddleNames = MiddleNames?.Trim(), LastName = LastName?.Trim() };

            // Drops an earlier pending edit for this pupil, since the selected object is the
            // replacement queued last time; for example, renaming a stored pupil twice leaves only
            // the second name queued. New pupils are not queued, because SaveAsync adds them with
            // their current names.
            _pupilsToEdit.Remove(SelectedPupil);
            if (pupil.Id != Guid.Empty)
                _pupilsToEdit.Add(pupil);

            Pupils[index] = pupil;
            SelectedPupil = null;
            IsEdited = true;
        }

        private void OnRemovePupil(object pupil)
        {
            // The parameter is the row's pupil when one is given, else the selected one; a pupil
            // not in the list changes nothing.
            var typedPupil = pupil as Student ?? SelectedPupil;
            if (typedPupil == null || !Pupils.Remove(typedPupil))
                return;

            // A removed pupil must not also be renamed on save.
            _pupilsToEdit.Remove(typedPupil);
            if (typedPupil.Id != Guid.Empty)
                _pupilsToRemove.Add(typedPupil);

            SelectedPupil = null;
            IsEdited = true;
        }

        private void OnImportPupils(object fileName)
        {
            var typedFileName = fileName as string;
            if (string.IsNullOrWhiteSpace(typedFileName))
                return;

            // Each row gives the first, middle and last name in that order; rows with a blank
            // first name are skipped, and IsEdited is set only if some row is added.
            foreach (var name in ReadOpen.Read(typedFileName))
            {
                if (string.IsNullOrWhiteSpace(name.Item1))
                    continue;

                Pupils.Add(new Student { FirstName = name.Item1.Trim(), MiddleNames = name.Item2.Trim(), LastName = name.Item3.Trim() });
                IsEdited = true;
            }
        }
        #endregion

        #region Setup
        public async Task SetupAsync()
        {
            // Reloads the classes while keeping the current class selected, if it still exists.
            await GetClassesAsync(SelectedClass?.Id ?? Guid.Empty);
        }

        /// <summary>
        /// Sets up the class selected in the class list: asks the class list, which answers with its selected class.
        /// </summary>
        public void SelectClass()
        {
            // The class list answers through Receive with a Tuple<int, Class> whose first item is
            // 0.
            _sendMessage.Send(new ViewModelMessage<Tuple<int>> { To = typeof(IClassViewModel), Value = new Tuple<int>(0), From = typeof(IClassStudentSetupViewModel) });
        }

        /// <summary>
        /// Adds the demo class with a few pupils, and sets it up.
        /// </summary>
        public async Task GenerateDemoClassAsync()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            // The demo class is created first so that each pupil can be linked to its id as soon
            // as it is added; a pupil whose add gives null is skipped.
            var demoClass = await _addClass.GenerateDemoClassAsync();

            foreach (var name in DEMO_PUPILS)
            {
                var pupil = await _addStudent.AddAsync(name, string.Empty, string.Empty);
                if (pupil != null)
                    await _addClass.AddStudentToClass(demoClass.Id, pupil.Id);
            }

            IsBusy = false;

            // Reloads the classes and selects the demo class so its pupils are shown.
            await GetClassesAsync(demoClass.Id);
        }

        private async void GetPupilsFireAndForget()
        {
            await GetPupilsAsync();
        }

        /// <summary>
        /// Shows the selected class as it is stored, without the changes that are not saved.
        /// </summary>
        private async Task GetPupilsAsync()
        {
            // Every load restarts from storage: the name, both pending lists and IsEdited are
            // reset before the pupils are fetched.
            _className = SelectedClass?.Name;
            OnPropertyChanged("ClassName");
            _pupilsToEdit.Clear();
            _pupilsToRemove.Clear();
            IsEdited = false;

            if (SelectedClass == null)
            {
                Pupils = new ObservableCollection<Student>();
                return;
            }

            var classId = SelectedClass.Id;
            var pupils = await _getStudents.GetClassStudentsAsync(classId);
            // The selection may have changed during the fetch; the result is then dropped, so the
            // load for the latest selection wins.
            if (SelectedClass?.Id != classId)
                return;

            Pupils = new ObservableCollection<Student>(pupils.OrderBy(p => p.LastName).ThenBy(p => p.FirstName));
        }

        private async void GetClassesFireAndForget(Guid selectedClassId)
        {
            await GetClassesAsync(selectedClassId);
        }

        private async Task GetClassesAsync(Guid selectedClassId)
        {
            var classes = await _getClasses.GetClassesAsync();
            Classes = classes.OrderBy(c => c.Name).ToList();

            // Sets the field instead of SelectedClass so the setter's background reload does not
            // run; GetPupilsAsync is awaited here instead, which lets callers wait for the whole
            // reload. An id with no match, such as Guid.Empty, selects nothing.
            _selectedClass = Classes.FirstOrDefault(c => c.Id == selectedClassId);
            OnPropertyChanged("SelectedClass");
            await GetPupilsAsync();
        }
        #endregion

        #region State Methods
        public bool GetDataState()
        {
            return IsEdited;
        }

        public void Cancel()
        {
            // Clears the edit fields, then reloads the stored class in the background, dropping
            // all pending changes.
            SelectedPupil = null;
            GetPupilsFireAndForget();
        }

        /// <summary>
        /// Adds or renames the class, then adds, renames and removes its pupils.
        /// </summary>
        public async Task SaveAsync()
        {
            // There is nothing to write unless something was edited, and a running save or delete
            // blocks another.
            if (IsBusy || !IsEdited)
                return;

            IsBusy = true;

            var savedClass = SelectedClass;

            // With no class selected, a new class is added under the typed name; an existing class
            // is renamed only when the name is not blank and differs from the stored one.
            if (savedClass == null)
                savedClass = await _addClass.AddAsync(ClassName?.Trim());
            else if (!string.IsNullOrWhiteSpace(ClassName) && ClassName != savedClass.Name)
                await _editClass.EditAsync(savedClass.Id, ClassName);

            // If adding the class gave null, no pupil changes are written.
            if (savedClass != null)
            {
                // The class is written first because new pupils need its id to be linked. ToList
                // takes a snapshot of the pupils with no id; each one is added and then linked,
                // and an add that gives null is skipped.
                foreach (var pupil in Pupils.Where(p => p.Id == Guid.Empty).ToList())
                {
                    var added = await _addStudent.AddAsync(pupil.FirstName, pupil.MiddleNames, pupil.LastName);
                    if (added != null)
                        await _addClass.AddStudentToClass(savedClass.Id, added.Id);
                }

                foreach (var pupil in _pupilsToEdit)
                    await _editStudent.EditAsync(pupil.Id, pupil.FirstName, pupil.MiddleNames, pupil.LastName);

                if (_pupilsToRemove.Any())
                    await _deleteStudent.RemoveAllAsync(_pupilsToRemove.Select(p => p.Id).ToList());
            }

            IsEdited = false;
            IsBusy = false;

            // Reloading selects the saved class again and fetches its pupils, so the new ones now
            // carry their ids and the pending lists start empty.
            await GetClassesAsync(savedClass?.Id ?? Guid.Empty);
        }
        #endregion

        #region Messages
        public void Receive<T>(IMessage<T> message)
        {
            // Only the class list's answer to SelectClass is handled: a Tuple<int, Class> with
            // first item 0 and a class.
            if (message.From != typeof(IClassViewModel))
                return;

            if (!(message is ViewModelMessage<Tuple<int, Class>> m) || m.Value.Item1 != 0 || m.Value.Item2 == null)
                return;

            // Reloads the classes and selects the answered class, which loads its pupils.
            GetClassesFireAndForget(m.Value.Item2.Id);
        }

        public Task ReceiveAsync<T>(IMessage<T> message)
        {
            // No asynchronous messages are handled.
            return Task.CompletedTask;
        }
        #endregion
    }
}
