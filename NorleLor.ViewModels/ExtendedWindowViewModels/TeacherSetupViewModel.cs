/*
 * Lets a teacher of the school edition manage classes and pupils on the server through six
 * injected services. Selecting a class loads its pupils. Selecting a year loads that year's pupils
 * into Pupils, which the search also fills, so whichever finishes later replaces the other. Each
 * command checks IsBusy and its inputs, makes one server call and then reloads either the class
 * list or the selected class's pupils. Pupils for a new class are gathered locally in
 * NewClassPupils and sent only when CreateClassCommand runs. Setup clears the panel and reloads;
 * SetupAsync does nothing in the free version.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DelegateCommand;
using NorleLor.Logic.TeacherManagement.Interfaces;
using NorleLor.Models.WebModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    /// <summary>
    /// The school edition's class setup on the server: the teacher's classes and their pupils, the school's classes, years and pupils
    /// (by year or by search); classes and pupils assigned to the teacher for a time, and temporary classes made.
    /// The local database gets the changes at the next sync.
    /// </summary>
    public class TeacherSetupViewModel : BaseViewModel, ITeacherSetupViewModel
    {
        #region Fields
        /// <summary>
        /// Serves the teacher's classes, the school's classes and a class's pupils.
        /// </summary>
        private readonly IGetTeacherClassesAsync _teacherClasses;
        private readonly IGetTeacherYears _teacherYears;
        private readonly IGetPupilsBySearch _pupilSearch;
        private readonly IAssignPupilToClassTemporaryAssociation _assignPupil;
        /// <summary>
        /// Used both to assign a class and to remove one, as _assignPupil is for pupils.
        /// </summary>
        private readonly IAssignClassToTeacherTemporary _assignClass;
        private readonly ICreateTemporaryClass _createClass;
        private IEnumerable<WebClass> _classes;
        private WebClass _selectedClass;
        private IEnumerable<WebPupil> _classPupils;
        private IEnumerable<WebClass> _allClasses;
        private IEnumerable<WebYear> _years;
        private WebYear _selectedYear;
        private string _search;
        private IEnumerable<WebPupil> _pupils;
        private string _newClassName;
        /// <summary>
        /// Pupils picked for the class to be made; filled by AddNewClassPupilCommand with no server
        /// call, and replaced rather than cleared after a create or a Setup.
        /// </summary>
        private ObservableCollection<WebPupil> _newClassPupils;
        private ICommand _searchCommand;
        private ICommand _assignClassCommand;
        private ICommand _removeClassCommand;
        private ICommand _assignPupilCommand;
        private ICommand _removePupilCommand;
        private ICommand _addNewClassPupilCommand;
        private ICommand _createClassCommand;
        #endregion

        #region Properties
        /// <summary>
        /// The teacher's classes, the temporary ones with IsTemp.
        /// </summary>
        public IEnumerable<WebClass> Classes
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

        public WebClass SelectedClass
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
                // Every change of selection, including to null, starts a load of the class's
                // pupils without awaiting it; with null the loader clears the pupils list.
                GetClassPupilsFireAndForget();
            }
        }

        public IEnumerable<WebPupil> ClassPupils
        {
            get
            {
                return _classPupils;
            }
            private set
            {
                if (Equals(_classPupils, value))
                    return;

                _classPupils = value;
                OnPropertyChanged("ClassPupils");
            }
        }

        /// <summary>
        /// The school's classes, which the teacher can take for a time.
        /// </summary>
        public IEnumerable<WebClass> AllClasses
        {
            get
            {
                return _allClasses;
            }
            private set
            {
                if (Equals(_allClasses, value))
                    return;

                _allClasses = value;
                OnPropertyChanged("AllClasses");
            }
        }

        public IEnumerable<WebYear> Years
        {
            get
            {
                return _years;
            }
            private set
            {
                if (Equals(_years, value))
                    return;

                _years = value;
                OnPropertyChanged("Years");
            }
        }

        /// <summary>
        /// The year whose pupils are shown, and in which a temporary class is made.
        /// </summary>
        public WebYear SelectedYear
        {
            get
            {
                return _selectedYear;
            }
            set
            {
                if (Equals(_selectedYear, value))
                    return;

                _selectedYear = value;
                OnPropertyChanged("SelectedYear");
                // Loads the year's pupils without awaiting; setting null leaves Pupils as it was.
                GetYearPupilsFireAndForget();
            }
        }

        public string Search
        {
            get
            {
                return _search;
            }
            set
            {
                if (string.Equals(_search, value, StringComparison.Ordinal))
                    return;

                _search = value;
                OnPropertyChanged("Search");
            }
        }

        /// <summary>
        /// The pupils of the selected year, or those found by the search.
        /// </summary>
        public IEnumerable<WebPupil> Pupils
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

        public string NewClassName
        {
            get
            {
                return _newClassName;
            }
            set
            {
                if (string.Equals(_newClassName, value, StringComparison.Ordinal))
                    return;

                _newClassName = value;
                OnPropertyChanged("NewClassName");
            }
        }

        public ObservableCollection<WebPupil> NewClassPupils
        {
            get
            {
                return _newClassPupils;
            }
            private set
            {
                if (Equals(_newClassPupils, value))
                    return;

                _newClassPupils = value;
                OnPropertyChanged("NewClassPupils");
            }
        }
        #endregion

        #region Constructor
        public TeacherSetupViewModel(IGetTeacherClassesAsync teacherClasses, IGetTeacherYears teacherYears, IGetPupilsBySearch pupilSearch,
            IAssignPupilToClassTemporaryAssociation assignPupil, IAssignClassToTeacherTemporary assignClass, ICreateTemporaryClass createClass)
        {
            _teacherClasses = teacherClasses;
            _teacherYears = teacherYears;
            _pupilSearch = pupilSearch;
            _assignPupil = assignPupil;
            _assignClass = assignClass;
            _createClass = createClass;

            // Starts empty so OnAddNewClassPupil and the create command can use it without a null
            // check.
            NewClassPupils = new ObservableCollection<WebPupil>();

            // SearchCommand and CreateClassCommand run without a parameter; the other five take
            // the class or pupil passed from the view.
            SearchCommand = new Command(OnSearchFireAndForget);
            AssignClassCommand = new Command(OnAssignClassFireAndForget);
            RemoveClassCommand = new Command(OnRemoveClassFireAndForget);
            AssignPupilCommand = new Command(OnAssignPupilFireAndForget);
            RemovePupilCommand = new Command(OnRemovePupilFireAndForget);
            AddNewClassPupilCommand = new Command(OnAddNewClassPupil);
            CreateClassCommand = new Command(OnCreateClassFireAndForget);
        }
        #endregion

        #region Command Properties
        public ICommand SearchCommand
        {
            get
            {
                return _searchCommand;
            }
            private set
            {
                if (Equals(_searchCommand, value))
                    return;

                _searchCommand = value;
                OnPropertyChanged("SearchCommand");
            }
        }

        /// <summary>
        /// Gives the teacher a class of the school for a time; the parameter is the class.
        /// </summary>
        public ICommand AssignClassCommand
        {
            get
            {
                return _assignClassCommand;
            }
            private set
            {
                if (Equals(_assignClassCommand, value))
                    return;

                _assignClassCommand = value;
                OnPropertyChanged("AssignClassCommand");
            }
        }

        public ICommand RemoveClassCommand
        {
            get
            {
                return _removeClassCommand;
            }
            private set
            {
                if (Equals(_removeClassCommand, value))
                    return;

                _removeClassCommand = value;
                OnPropertyChanged("RemoveClassCommand");
            }
        }

        /// <summary>
        /// Puts a pupil in the selected class for a time; the parameter is the pupil.
        /// </summary>
        public ICommand AssignPupilCommand
        {
            get
            {
                return _assignPupilCommand;
            }
            private set
            {
                if (Equals(_assignPupilCommand, value))
                    return;

                _assignPupilCommand = value;
                OnPropertyChanged("AssignPupilCommand");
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

        public ICommand AddNewClassPupilCommand
        {
            get
            {
                return _addNewClassPupilCommand;
            }
            private set
            {
                if (Equals(_addNewClassPupilCommand, value))
                    return;

                _addNewClassPupilCommand = value;
                OnPropertyChanged("AddNewClassPupilCommand");
            }
        }

        /// <summary>
        /// Makes a temporary class in the selected year with the pupils chosen for it.
        /// </summary>
        public ICommand CreateClassCommand
        {
            get
            {
                return _createClassCommand;
            }
            private set
            {
                if (Equals(_createClassCommand, value))
                    return;

                _createClassCommand = value;
                OnPropertyChanged("CreateClassCommand");
            }
        }
        #endregion

        #region Command Methods
        private async void OnSearchFireAndForget()
        {
            // A blank or whitespace search does not call the server and leaves Pupils as it was.
            if (string.IsNullOrWhiteSpace(Search))
                return;

            IsBusy = true;
            // Leading and trailing spaces are trimmed before the search; a null result shows an
            // empty list, and the result replaces any year's pupils shown.
            Pupils = await _pupilSearch.GetPupilsBySearchAsync(Search.Trim()) ?? new WebPupil[0];
            IsBusy = false;
        }

        private async void OnAssignClassFireAndForget(object webClass)
        {
            var typedClass = webClass as WebClass;
            // A parameter that is not a WebClass, or any call while busy, is ignored.
            if (IsBusy || typedClass == null)
                return;

            IsBusy = true;
            await _assignClass.AssignClassToTeacherTemporaryAsync(typedClass.Id);
            IsBusy = false;

            // The class list is reloaded so the newly assigned class appears, keeping the current
            // selection where it can still be found.
            await GetClassesAsync();
        }

        private async void OnRemoveClassFireAndForget(object webClass)
        {
            var typedClass = webClass as WebClass;
            // Only classes marked IsTemp can be removed; a permanent class is passed over.
            if (IsBusy || typedClass == null || !typedClass.IsTemp)
                return;

            IsBusy = true;
            await _assignClass.RemoveClassToTeacherTemporaryAsync(typedClass.Id);
            IsBusy = false;

            // If the removed class was selected and the reload no longer returns it, the selection
            // and its pupils are cleared.
            await GetClassesAsync();
        }

        private async void OnAssignPupilFireAndForget(object pupil)
        {
            var typedPupil = pupil as WebPupil;
            // Needs a selected class as the target; the pupil goes into that class, not into the
            // new-class list.
            if (IsBusy || typedPupil == null || SelectedClass == null)
                return;

            IsBusy = true;
            await _assignPupil.AssignPupilToClassTemporaryAsync(SelectedClass.Id, typedPupil.Id);
            IsBusy = false;

            // Only the selected class's pupils are reloaded; the class list stays as it is.
            await GetClassPupilsAsync();
        }

        private async void OnRemovePupilFireAndForget(object pupil)
        {
            var typedPupil = pupil as WebPupil;
            if (IsBusy || typedPupil == null || SelectedClass == null)
                return;

            IsBusy = true;
            await _assignPupil.RemovePupilToClassTemporaryAsync(SelectedClass.Id, typedPupil.Id);
            IsBusy = false;

            await GetClassPupilsAsync();
        }

        private void OnAddNewClassPupil(object pupil)
        {
            var typedPupil = pupil as WebPupil;
            // Duplicates are found by Id, so a pupil picked from both the search and the year list
            // is added once.
            if (typedPupil == null || NewClassPupils.Any(p => p.Id == typedPupil.Id))
                return;

            // Adding to the ObservableCollection notifies the view by itself; the property setter
            // is not involved.
            NewClassPupils.Add(typedPupil);
        }

        private async void OnCreateClassFireAndForget()
        {
            // Needs a non-blank name and a selected year; the pupil list may be empty, which
            // creates a class with no pupils.
            if (IsBusy || string.IsNullOrWhiteSpace(NewClassName) || SelectedYear == null)
                return;

            IsBusy = true;
            // Only the pupils' Ids are sent, in a new list copied at this moment.
            var result = await _createClass.CreateTemporaryClassAsync(NewClassName.Trim(), SelectedYear.Id, NewClassPupils.Select(p => p.Id).ToList());
            IsBusy = false;

            // On failure the name and the chosen pupils stay, so the teacher can try again.
            if (!result)
                return;

            NewClassName = string.Empty;
            // A new collection is used rather than Clear, so the setter raises NewClassPupils for
            // the view.
            NewClassPupils = new ObservableCollection<WebPupil>();
            await GetClassesAsync();
        }
        #endregion

        #region Setup
        /// <summary>
        /// Gets the teacher's classes, the school's classes and years from the server (school edition only).
        /// </summary>
        public async Task SetupAsync()
        {
            // In the free version nothing is loaded and the lists stay as they are.
            if (IsFreeVersion)
                return;

            await GetClassesAsync();
            // Years load only after the classes finish; a null result becomes an empty list.
            Years = await _teacherYears.GetTeacherYearsAsync() ?? new WebYear[0];
        }

        /// <summary>
        /// Clears what was searched, chosen and entered on the panel, and gets the classes and years again.
        /// </summary>
        public void Setup()
        {
            // If a year or class was selected, clearing it runs its loader: the year's returns at
            // once on null, and the class's sets ClassPupils to null.
            Search = string.Empty;
            Pupils = null;
            SelectedYear = null;
            SelectedClass = null;
            NewClassName = string.Empty;
            NewClassPupils = new ObservableCollection<WebPupil>();
            // The reload runs without awaiting, so Setup returns before the classes and years
            // arrive.
            SetupFireAndForget();
        }

        private async void SetupFireAndForget()
        {
            await SetupAsync();
        }

        private async Task GetClassesAsync()
        {
            IsBusy = true;
            // The Id is kept before the reload so the selection can be found again among the
            // objects of the new list.
            var selectedClassId = SelectedClass?.Id;
            Classes = await _teacherClasses.GetTeacherClassesAsync() ?? new WebClass[0];
            AllClasses = await _teacherClasses.GetAllClassesAsync() ?? new WebClass[0];
            IsBusy = false;

            // Reselects by Id; with no earlier selection, or no class with that Id, the selection
            // becomes null. Assigning SelectedClass starts a pupil reload whenever the found
            // object is not equal to the current one.
            SelectedClass = Classes.FirstOrDefault(c => c.Id == selectedClassId);
        }

        private async void GetClassPupilsFireAndForget()
        {
            await GetClassPupilsAsync();
        }

        private async Task GetClassPupilsAsync()
        {
            // A cleared selection empties the class's pupils without a server call.
            if (SelectedClass == null)
            {
                ClassPupils = null;
                return;
            }

            var classId = SelectedClass.Id;
            var pupils = await _teacherClasses.GetClassPupilsAsync(classId) ?? new WebPupil[0];
            // Drops a late reply: if the teacher picks class B while class A's pupils are loading,
            // A's result arrives afterwards and is not shown.
            if (SelectedClass?.Id == classId)
                ClassPupils = pupils;
        }

        private async void GetYearPupilsFireAndForget()
        {
            if (SelectedYear == null)
                return;

            // Unlike the class pupils, this load sets IsBusy, so commands that check it are
            // ignored while it runs.
            IsBusy = true;
            // A null result shows an empty list and replaces any search result in Pupils.
            Pupils = await _teacherYears.GetYearPupilsAsync(SelectedYear.Id) ?? new WebPupil[0];
            IsBusy = false;
        }
        #endregion
    }
}
