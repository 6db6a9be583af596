/*
 * Bindable list item for one student, holding the Student model, display flags, colours, points
 * and a selection flag. It reports back to its owner through a message centre obtained in the
 * constructor. Selecting or deselecting sends an asynchronous message with code 1, and clearing
 * the behaviour colour sends a synchronous message with code 0. Both messages are addressed to
 * IStudentViewModel and carry this instance, so the receiver knows which item acted. Separately,
 * OnUpdated raises UpdatedHandler so that listeners attached to the item can react to an update.
 */
using System;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels.Base;
using NorleLor.MessageCentre;
using System.Windows.Input;
using DelegateCommand;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.ViewModels.VMMessage;
using NorleLor.ViewModels.Interfaces;

namespace NorleLor.ViewModels.ItemViewModels
{
    public class StudentItemViewModel : BaseViewModel
    {
        /// <summary>
        /// This message channel is set in the constructor, and both outgoing messages go through
        /// it.
        /// </summary>
        private ISend _sendMessage;
        private Student _student;
        public Student Student
        {
            get => _student;
            set
            {
                if (Equals(_student, value))
                {
                    return;
                }

                _student = value;
                // FullName is built from Student, so its notification is raised too. It joins the
                // first, middle and last names with single spaces, so an empty middle name leaves
                // two spaces between the first and last name.
                OnPropertyChanged(nameof(FullName));
                OnPropertyChanged();
            }

        }

        private bool _showScore;
        public bool ShowScore
        {
            get => _showScore;
            // Private setter, so only the constructor sets it, from its showScore argument.
            private set
            {
                if (_showScore == value)
                {
                    return;
                }

                _showScore = value;
                OnPropertyChanged();
            }
        }

        private bool _showColour;
        public bool ShowColour
        {
            get => _showColour;
            set
            {
                if (_showColour == value)
                {
                    return;
                }

                _showColour = value;
                OnPropertyChanged();
            }
        }

        private bool _hasColour;
        public bool HasColour
        {
            get => _hasColour;
            set
            {
                if (_hasColour == value)
                {
                    return;
                }

                _hasColour = value;
                OnPropertyChanged();
            }
        }

        private uint _colour;
        public uint Colour
        {
            get => _colour;
            set
            {
                if (_colour == value)
                {
                    return;
                }

                _colour = value;
                OnPropertyChanged();
            }
        }

        private uint _flashColour;
        public uint FlashColour
        {
            get => _flashColour;
            set
            {
                if (_flashColour == value)
                {
                    return;
                }

                _flashColour = value;
                OnPropertyChanged();
            }
        }

        private int _totalPoints;
        public int TotalPoints
        {
            get => _totalPoints;
            set
            {
                if (_totalPoints == value)
                {
                    return;
                }

                _totalPoints = value;
                OnPropertyChanged();
            }
        }

        private bool _showTotalPoints;
        public bool ShowTotalPoints
        {
            get => _showTotalPoints;
            set
            {
                if (_showTotalPoints == value)
                {
                    return;
                }

                _showTotalPoints = value;
                OnPropertyChanged();
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged();

                // The message goes out after the notification, on every real change including
                // deselection; assigning the same value again sends nothing.
                SendStudentSelectionChangedMessage();
            }
        }

        public StudentItemViewModel(bool showScore = true)
        {
            ShowScore = showScore;
            // The command simply forwards to ClearBehaviourColour, so the view and code share one
            // path.
            ClearBehaviourCommand = new Command(() => 
            {
                ClearBehaviourColour();
            });

            // Assigned after the command is created. The constructor never sets IsSelected, so no
            // selection message tries to use the channel before this line.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
        }

        private ICommand _clearBehaviourCommand;
        public ICommand ClearBehaviourCommand
        {
            get => _clearBehaviourCommand;
            private set
            {
                if (Equals(_clearBehaviourCommand,value))
                {
                    return;
                }

                _clearBehaviourCommand = value;
                OnPropertyChanged();
            }
        }


        // Properties
        public string FullName
            => string.Format("{0} {1} {2}", Student.FirstName, Student.MiddleNames, Student.LastName);

        // Public functions
        public void ClearBehaviourColour()
        {
               // Sent synchronously with code 0 and this instance. Selection changes use code 1,
               // so the receiving IStudentViewModel tells the two apart by that integer.
               _sendMessage.Send(new ViewModelMessage<Tuple<int, StudentItemViewModel>>()
               {
                   To = typeof(IStudentViewModel),
                   From = typeof(StudentItemViewModel),
                   Value = new Tuple<int, StudentItemViewModel>(0, this)
               });
        }

        /// <summary>
        /// This method is async void, so callers such as the IsSelected setter do not wait for the
        /// send to finish.
        /// </summary>
        public async void SendStudentSelectionChangedMessage()
        {
            await _sendMessage.SendAsync(new ViewModelMessage<Tuple<int, StudentItemViewModel>>()
            {
                To = typeof(IStudentViewModel),
                Value = new Tuple<int, StudentItemViewModel>(1, this),
                From = typeof(StudentItemViewModel)
            });
        }

        public void OnUpdated(bool forceFlashWithColour = false)
        {
            // Raised with a null sender and forceFlashWithColour as the argument, false unless the
            // caller passes true; with no handler attached nothing happens.
            UpdatedHandler?.Invoke(null, forceFlashWithColour);
        }
        public event EventHandler<bool> UpdatedHandler;
    }
}
