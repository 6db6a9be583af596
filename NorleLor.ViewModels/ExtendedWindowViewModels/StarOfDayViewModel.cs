/*
 * Shows the pupils of the class picked in the class list, ranked by points, and which of them
 * lead. The constructor subscribes the instance under IStarOfDayViewModel. SetupAsync sends an int
 * message to IClassViewModel. A ViewModelMessage<Class> that comes back from IClassViewModel
 * through ReceiveAsync sets SelectedClass and runs GetStarsAsync. CloseAsync clears the class and
 * both lists.
 */
using System;
using System.Collections.Generic;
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

namespace NorleLor.ViewModels.ExtendedWindowViewModels
{
    /// <summary>
    /// The star of the day and of the week: the pupils of the class selected in the class list with their points,
    /// the stars being the pupils with the most points.
    /// </summary>
    public class StarOfDayViewModel : BaseViewModel, IStarOfDayViewModel, IMessageSubscriber
    {
        #region Fields
        private readonly IGetPupilPoints _getPupilPoints;
        private readonly IGetStudents _getStudents;
        private readonly ISend _sendMessage;
        private Class _selectedClass;
        private IEnumerable<Student> _pupils;
        private IEnumerable<Student> _starPupils;
        #endregion

        #region Properties
        public Class SelectedClass
        {
            get
            {
                return _selectedClass;
            }
            private set
            {
                if (Equals(_selectedClass, value))
                    return;

                _selectedClass = value;
                OnPropertyChanged("SelectedClass");
            }
        }

        /// <summary>
        /// The pupils of the class with their points, the most first.
        /// </summary>
        public IEnumerable<Student> Pupils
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

        /// <summary>
        /// The pupils with the most points (none while no pupil has any).
        /// </summary>
        public IEnumerable<Student> StarPupils
        {
            get
            {
                return _starPupils;
            }
            private set
            {
                if (Equals(_starPupils, value))
                    return;

                _starPupils = value;
                OnPropertyChanged("StarPupils");
            }
        }
        #endregion

        #region Constructor
        public StarOfDayViewModel(IGetPupilPoints getPupilPoints, IGetStudents getStudents)
        {
            _getPupilPoints = getPupilPoints;
            _getStudents = getStudents;
            // The message centre is cast to ISubscribe, so it must implement that as well as
            // ISend; subscribing under the interface type routes messages addressed to
            // IStarOfDayViewModel into ReceiveAsync.
            _sendMessage = MessageCentreFactory.GetMessageCentre();
            ((ISubscribe)_sendMessage).Subscribe(this, typeof(IStarOfDayViewModel));
        }
        #endregion

        #region Setup
        /// <summary>
        /// Asks the class list for its selected class, which it answers with; the class's stars are then shown.
        /// </summary>
        public async Task SetupAsync()
        {
            await _sendMessage.SendAsync(new ViewModelMessage<int> { To = typeof(IClassViewModel), Value = 0, From = typeof(IStarOfDayViewModel) });
        }

        public Task CloseAsync()
        {
            // Clearing here means a reopened panel shows nothing from the previous class until a
            // new answer arrives.
            SelectedClass = null;
            Pupils = null;
            StarPupils = null;
            return Task.CompletedTask;
        }
        #endregion

        #region Async Methods
        private async Task GetStarsAsync()
        {
            // With no class chosen, both lists keep their current values.
            if (SelectedClass == null)
                return;

            IsBusy = true;

            var points = await _getPupilPoints.GetPupilPointsByClassIdAsync(SelectedClass.Id);
            // A null pupil list becomes empty, giving no pupils and no stars.
            var pupils = await _getStudents.GetClassStudentsAsync(SelectedClass.Id) ?? new Student[0];

            foreach (var pupil in pupils)
                pupil.Points = points.FirstOrDefault(p => p.Id == pupil.Id)?.Points ?? 0;

            // Pupils with equal points are ordered by last name, then first name. ToList builds a
            // new list, so the setter always notifies.
            Pupils = pupils.OrderByDescending(p => p.Points).ThenBy(p => p.LastName).ThenBy(p => p.FirstName).ToList();
            // DefaultIfEmpty(0) keeps Max from throwing when the class has no pupils.
            var mostPoints = Pupils.Select(p => p.Points).DefaultIfEmpty(0).Max();
            // Example: points 5, 5 and 3 give mostPoints 5 and two stars; all zero gives
            // mostPoints 0 and an empty star list.
            StarPupils = Pupils.Where(p => mostPoints > 0 && p.Points == mostPoints).ToList();

            IsBusy = false;
        }
        #endregion

        #region Messages
        /// <summary>
        /// Does nothing, so messages sent without awaiting have no effect here; only ReceiveAsync
        /// acts.
        /// </summary>
        public void Receive<T>(IMessage<T> message)
        {
        }

        public async Task ReceiveAsync<T>(IMessage<T> message)
        {
            // Only answers from the class list are used, and of those only ones carrying a Class;
            // anything else is dropped.
            if (message.From != typeof(IClassViewModel))
                return;

            if (!(message is ViewModelMessage<Class> m))
                return;

            // A null class from the sender sets SelectedClass to null, and GetStarsAsync then
            // returns without loading.
            SelectedClass = m.Value;
            await GetStarsAsync();
        }
        #endregion
    }
}
