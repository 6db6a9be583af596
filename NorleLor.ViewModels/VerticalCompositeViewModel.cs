using System.Threading.Tasks;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces;

namespace NorleLor.ViewModels
{
    /// <summary>
    /// The vertical pane of the main window: the class list and the pupils of the selected class.
    /// </summary>
    public class VerticalCompositeViewModel : BaseViewModel, IVerticalCompositeViewModel
    {
        #region Fields

        private IClassViewModel _classViewModel;

        private IStudentViewModel _studentViewModel;

        #endregion

        #region Properties

        /// <summary>
        /// Set only by the constructor.
        /// </summary>
        public IClassViewModel ClassViewModel
        {
            get => _classViewModel;
            private set
            {
                if (Equals(_classViewModel, value)) return;
                _classViewModel = value;
                OnPropertyChanged();
            }
        }

        public IStudentViewModel StudentViewModel
        {
            get => _studentViewModel;
            private set
            {
                if (Equals(_studentViewModel, value)) return;
                _studentViewModel = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The same student view model that the class list's messages reach.
        /// </summary>
        public VerticalCompositeViewModel(IClassViewModel classViewModel, IStudentViewModel studentViewModel)
        {
            ClassViewModel = classViewModel;
            StudentViewModel = studentViewModel;
        }

        #endregion

        /// <summary>
        /// Loads the classes after the login; the class list then selects a class and the pupils follow it.
        /// </summary>
        public async Task SetupAsync()
        {
            // Only the class list is set up here. The pupils load when the class list sends its
            // class selection.
            await ClassViewModel.SetupAsync();
        }
    }
}
