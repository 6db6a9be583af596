/*
 * Loads behaviour categories and the behaviours of the chosen category, and keeps a list of
 * pending on/off toggles until they are saved or cancelled. SetupAsync must run first: it fills
 * BehaviourCategories, and selecting the first category starts a behaviour load through the
 * SelectedCategory setter. When the manager returns no categories, it runs the manager's own
 * setup, sends a true message to the extended composite view model and reads the categories again.
 * Toggles go into BehavioursToEdit, which survives category switches, so unsaved changes stay
 * visible when a category is reloaded. The inherited IsBusy flag is shared by every load, toggle
 * and save: each one returns early while it is set.
 */
using DelegateCommand;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.ItemViewModels;
using NorleLor.ViewModels.VMMessage;

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    public class BehaviourCustomisationViewModel : BaseViewModel, IBehaviourCustomisationViewModel
    {
        #region Fields
        private ISend _sendMessage;
        private IGetBehaviourCategories _behaviourManager;
        private bool _isEdited;
        private bool _showSave;
        private List<BehaviourCategory> _behaviourCategories;
        private BehaviourCategory _selectedCategory;
        /// <summary>
        /// Holds only the items whose toggled IsActive differs from their stored
        /// Behaviour.IsActive, one entry per item, until SaveAsync or Cancel clears it.
        /// </summary>
        private List<EditBehaviourItemViewModel> _behavioursToEdit;
        private List<EditBehaviourItemViewModel> _behaviours;
        private ICommand _setBehaviourCommand;
        #endregion

        #region Properties
        public bool IsEdited
        {
            get
            {
                return _isEdited;
            }
            set
            {
                if (this._isEdited == value)
                    return;

                this._isEdited = value;
                OnPropertyChanged("IsEdited");
            }
        }

        public bool ShowSave
        {
            get
            {
                return _showSave;
            }
            set
            {
                if (this._showSave == value)
                    return;

                this._showSave = value;
                OnPropertyChanged("ShowSave");
            }
        }

        public List<BehaviourCategory> BehaviourCategories
        {
            get
            {
                return _behaviourCategories;
            }
            private set
            {
                if (Equals(_behaviourCategories, value))
                    return;

                _behaviourCategories = value;
                OnPropertyChanged("BehaviourCategories");
            }
        }

        public BehaviourCategory SelectedCategory
        {
            get
            {
                return _selectedCategory;
            }
            set
            {
                if (Equals(_selectedCategory, value))
                    return;

                _selectedCategory = value;
                OnPropertyChanged("SelectedCategory");

                // A property setter cannot await, so the load starts fire-and-forget; clearing the
                // selection to null leaves Behaviours as it was.
                if (_selectedCategory != null)
                    GetBehavioursFireAndForget();
            }
        }

        private List<EditBehaviourItemViewModel> BehavioursToEdit
        {
            get
            {
                return _behavioursToEdit;
            }
            set
            {
                if (Equals(_behavioursToEdit, value))
                    return;

                _behavioursToEdit = value;
                OnPropertyChanged("BehavioursToEdit");
            }
        }

        public List<EditBehaviourItemViewModel> Behaviours
        {
            get
            {
                return _behaviours;
            }
            set
            {
                if (Equals(_behaviours, value))
                    return;

                _behaviours = value;
                OnPropertyChanged("Behaviours");
            }
        }
        #endregion

        #region Constructor
        public BehaviourCustomisationViewModel(IGetBehaviourCategories behaviourManager)
        {
            _behaviourManager = behaviourManager;
            _sendMessage = MessageCentreFactory.GetMessageCentre();

            BehavioursToEdit = new List<EditBehaviourItemViewModel>();

            SetBehaviourCommand = new Command(OnSetBehaviour);
        }
        #endregion

        #region Command Properties
        public ICommand SetBehaviourCommand
        {
            get
            {
                return _setBehaviourCommand;
            }
            private set
            {
                if (Equals(_setBehaviourCommand, value))
                    return;

                _setBehaviourCommand = value;
                OnPropertyChanged("SetBehaviourCommand");
            }
        }
        #endregion
        
        #region Command Methods
        /// <summary>
        /// A toggle sent while a load or save holds IsBusy is ignored. IsEdited compares the item
        /// with the stored model: if stored IsActive is true, the first toggle gives false and
        /// IsEdited true, and a second toggle gives true and IsEdited false.
        /// </summary>
        private void OnSetBehaviour(object behaviour)
        {
            var typedBehaviour = behaviour as EditBehaviourItemViewModel;
            if (this.IsBusy || typedBehaviour == null)
                return;

            this.IsBusy = true;

            typedBehaviour.IsActive = !typedBehaviour.IsActive;
            typedBehaviour.IsEdited = typedBehaviour.IsActive != typedBehaviour.Behaviour.IsActive;

            // Removing before the conditional add keeps a single entry per item, and an item
            // toggled back to its stored value drops out of the pending list.
            BehavioursToEdit.Remove(typedBehaviour);
            if (typedBehaviour.IsEdited)
                BehavioursToEdit.Add(typedBehaviour);
            // The view model is marked as edited while at least one toggle differs from stored
            // data.
            IsEdited = BehavioursToEdit.Any();

            this.IsBusy = false;
        }
        #endregion

        #region Setup
        public async Task SetupAsync()
        {
            await GetCategoriesAsync();
        }

        /// <summary>
        /// The async void wrapper lets the SelectedCategory setter start a load it cannot await.
        /// </summary>
        private async void GetBehavioursFireAndForget()
        {
            await GetBehavioursAsync();
        }

        #region Async Methods
        private async Task UpdateBehavioursAsync()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            // IsBusy is cleared before the early return, so saving with no pending edits does not
            // leave every later call blocked.
            if (!this.BehavioursToEdit.Any())
            {
                IsBusy = false;
                return;
            }

            var behavioursForSave = new List<Behaviour>();

            foreach (var behaviour in this.BehavioursToEdit)
            {
                // The toggled value is written into the model object itself, so after the save the
                // stored value matches and the item no longer counts as edited.
                behaviour.Behaviour.IsActive = behaviour.IsActive;
                behavioursForSave.Add(behaviour.Behaviour);
                behaviour.IsEdited = false;
            }

            await _behaviourManager.SetBehavioursAsync(behavioursForSave);
            this.BehavioursToEdit.Clear();
            this.IsEdited = false;
            IsBusy = false;
        }

        private async Task GetCategoriesAsync()
        {
            if (IsBusy)
                return;

            IsBusy = true;

            var behaviourCategories = await _behaviourManager.GetCategoriesAsync();
            BehaviourCategories = behaviourCategories.OrderBy(b => b.Order).ToList();
            // IsBusy is cleared here because SetupBehavioursAsync sets and clears the flag itself
            // without checking it.
            IsBusy = false;

            // This tests the unsorted result from the manager, which holds the same items as the
            // sorted copy.
            if (!behaviourCategories.Any())
            {
                await SetupBehavioursAsync();

                // The message carries true to the extended composite view model once setup has
                // completed.
                _sendMessage.Send(new ViewModelMessage<bool>() { To = typeof(IExtendedCompositeViewModel), Value = true, From = typeof(IBehaviourCustomisationViewModel) });

                IsBusy = true;

                behaviourCategories = await _behaviourManager.GetCategoriesAsync();
                BehaviourCategories = behaviourCategories.OrderBy(b => b.Order).ToList();
                
                IsBusy = false;
            }


            // Selecting the lowest-Order category triggers its behaviour load through the setter;
            // an empty list selects null and nothing loads.
            SelectedCategory = BehaviourCategories.FirstOrDefault();
        }

        private async Task GetBehavioursAsync()
        {
            if (SelectedCategory == null)
                return;

            // A selection made during a running load returns here; the check at the end of the
            // running load picks it up instead.
            if (IsBusy)
                return;

            IsBusy = true;

            // The id is captured before awaiting, so the final check can tell whether the
            // selection moved on during the read.
            var categoryId = SelectedCategory.Id;
            var behaviours = await _behaviourManager.GetBehavioursAsync(categoryId);
            var returnedBehaviours = new List<EditBehaviourItemViewModel>();

            foreach (var behaviour in behaviours)
            {
                // A pending edit for the same Behaviour.Id is reused in place of a fresh wrapper,
                // so its unsaved toggle shows again after a category switch.
                var expectedBehaviour = this.BehavioursToEdit.FirstOrDefault(b => b.Behaviour.Id == behaviour.Id);

                if (expectedBehaviour != null)
                    returnedBehaviours.Add(expectedBehaviour);
                else
                {
                    // Negative points are clamped to 0 on the model object, and only for
                    // behaviours without a pending edit.
                    if (behaviour.Points < 0)
                        behaviour.Points = 0;

                    returnedBehaviours.Add(new EditBehaviourItemViewModel()
                    {
                        Behaviour = behaviour,
                        IsActive = behaviour.IsActive
                    });
                }
            }

            Behaviours = returnedBehaviours.OrderBy(vm => vm.Behaviour.Order).ToList();

            IsBusy = false;

            // another category was chosen while these behaviours were read
            if (SelectedCategory != null && SelectedCategory.Id != categoryId)
                await GetBehavioursAsync();
        }

        private async Task SetupBehavioursAsync()
        {
            IsBusy = true;
            await _behaviourManager.SetupAsync();
            IsBusy = false;
        }
        #endregion
        #endregion

        #region State Methods
        public bool GetDataState()
        {
            return this.IsEdited;
        }

        /// <summary>
        /// Toggles are reverted on the same item objects that Behaviours holds, by copying each
        /// stored Behaviour.IsActive back.
        /// </summary>
        public void Cancel()
        {
            if (!this.BehavioursToEdit.Any())
                return;

            foreach (var behaviour in BehavioursToEdit)
            {
                behaviour.IsActive = behaviour.Behaviour.IsActive;
                behaviour.IsEdited = false;
            }

            this.BehavioursToEdit.Clear();
            this.IsEdited = false;
        }

        /// <summary>
        /// If IsBusy is set, nothing is saved and the pending edits remain.
        /// </summary>
        public async Task SaveAsync()
        {
            await UpdateBehavioursAsync();
        }
        #endregion
    }
}
