/*
 * Pairs a behaviour with two flags, one for whether it is switched on and one for whether it was
 * edited. Each setter stores the value and raises a property change only when the value differs,
 * so the bound view is told only of real changes.
 */
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;

namespace NorleLor.ViewModels.ItemViewModels
{
    /// <summary>
    /// A behaviour that the user can switch on or off.
    /// </summary>
    public class EditBehaviourItemViewModel : BaseViewModel
    {
        public Behaviour Behaviour { get; set; }

        private bool _isActive;
        public bool IsActive
        {
            get => _isActive;
            set
            {
                // Setting the value it already has raises no notification, so writing the same
                // value repeatedly costs nothing.
                if (_isActive == value)
                {
                    return;
                }

                _isActive = value;
                OnPropertyChanged();
            }
        }

        private bool _isEdited;
        public bool IsEdited
        {
            get => _isEdited;
            set
            {
                if (_isEdited == value)
                {
                    return;
                }

                _isEdited = value;
                OnPropertyChanged();
            }
        }
    }
}
