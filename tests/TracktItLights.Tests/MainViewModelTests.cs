/*
 * Drives the main window's view models after a login, using the logic classes the kernel binds.
 * The constructor resolves the class list, the pupil tiles and the extended pane, and registers a
 * recorder that keeps whatever the message centre delivers to the main window's interface.
 * LogInAsync stores a teacher, two classes and two pupils, lets a test store history through the
 * logic classes, and only then sets up the vertical pane and selects 7B. The tests then act as the
 * UI would, by selecting tiles, running commands or sending messages as the behaviours panel does.
 * They check the tiles, the recorded messages and the rows stored through the repositories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.DetentionManagement.Interfaces;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Logic.SpecialEvents;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.ViewModels;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.ItemViewModels;
using NorleLor.ViewModels.VMMessage;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The main window's panes after a free login: the class list, the pupils' tiles and the extended pane with its panels,
    /// taken from the kernel with the logic classes it binds, joined through the message centre.
    /// </summary>
    public class MainViewModelTests : TestFolder
    {
        /// <summary>
        /// Stands under the main window's interface and keeps what is sent to it: the tests hear there the pupils' last word
        /// after logging (the request to sync in thirty seconds, which the main window's own class turns into a change of
        /// a sync timer that it keeps to itself).
        /// </summary>
        private class MainWindow : IMessageSubscriber
        {
            /// <summary>
            /// Holds each message's Value in the order it arrives; the tests look for the value 2
            /// in it or read its first entry as the behaviour just shown.
            /// </summary>
            public readonly List<object> Messages = new List<object>();

            /// <summary>
            /// Registers with the message centre that MessageCentreFactory returns, the same call
            /// SendFromBehaviours uses to send.
            /// </summary>
            public MainWindow()
            {
                ((ISubscribe)MessageCentreFactory.GetMessageCentre()).Subscribe(this, typeof(IPrimaryCompositeViewModel));
            }

            public void Receive<T>(IMessage<T> message)
            {
                Messages.Add(message.Value);
            }

            /// <summary>
            /// The async path records the message the same way and completes at once, so the list
            /// fills alike however the centre chooses to deliver.
            /// </summary>
            public Task ReceiveAsync<T>(IMessage<T> message)
            {
                Receive(message);
                return Task.CompletedTask;
            }
        }

        private readonly ClassViewModel _classes;
        private readonly StudentViewModel _pupils;
        private readonly ExtendedCompositeViewModel _extended;
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Filled only by LogInAsync; a test that reads them before calling it sees null or default
        /// values.
        /// </summary>
        private Class _class;
        private Student _ann, _ben;
        private BehaviourCategory _greens, _oranges, _reds;
        private string _teacherId;

        public MainViewModelTests()
        {
            // These hard casts throw InvalidCastException if the kernel binds some other class to
            // these interfaces.
            _classes = (ClassViewModel)Kernel.Get<IClassViewModel>();
            _pupils = (StudentViewModel)Kernel.Get<IStudentViewModel>();
            _extended = (ExtendedCompositeViewModel)Kernel.Get<IExtendedCompositeViewModel>();
            // Created in the constructor, so the recorder is listening before any test sends a
            // message.
            _mainWindow = new MainWindow();
        }

        /// <summary>
        /// A teacher registered and logged in (free), a class 7B with Ann and Ben and an empty class 8C; the panes set up as after the login.
        /// </summary>
        private async Task LogInAsync(Func<Task> history = null)
        {
            // NetworkCredential is used only to turn the plain password into the SecureString that
            // CreateUserAsync takes. The returned id becomes the teacher id of the history calls.
            _teacherId = await Kernel.Get<ICreateUser>()
                .CreateUserAsync("teacher", new System.Net.NetworkCredential("", "apple").SecurePassword);
            // The pupil view is given the user id by hand, ahead of the class selection that fills
            // its tiles.
            _pupils.LoggedInUserId = _teacherId;

            var classManager = Kernel.Get<IAddClass>();
            var studentManager = Kernel.Get<IAddStudent>();
            _class = await classManager.AddAsync("7B");
            // 8C gets no pupils; the first test switches to it to see the tiles empty.
            await classManager.AddAsync("8C");
            _ann = await studentManager.AddAsync("Ann", "", "Ash");
            _ben = await studentManager.AddAsync("Ben", "", "Birch");
            await classManager.AddStudentToClass(_class.Id, _ann.Id);
            await classManager.AddStudentToClass(_class.Id, _ben.Id);

            // The extended pane is set up before the categories are read. Each Single below throws
            // unless exactly one category carries that name.
            await _extended.SetupAsync();
            var categories = await Kernel.Get<IGetBehaviourCategories>().GetCategoriesAsync();
            _greens = categories.Single(c => c.Name == "Greens");
            _oranges = categories.Single(c => c.Name == "Oranges");
            _reds = categories.Single(c => c.Name == "Reds");
            // History runs after the categories are known, because it logs behaviours of them. It
            // also runs before the vertical pane is set up, so the tiles load with that history
            // already stored.
            if (history != null) await history();

            await Kernel.Get<IVerticalCompositeViewModel>().SetupAsync();
            _classes.SelectedClass = _classes.Classes.Single(c => c.Id == _class.Id);
            // The wait needs both _ann's tile and the view no longer busy, so the tests start only
            // once every tile and its points are loaded.
            await Until(() => Tile(_ann) != null && !_pupils.IsBusy);
        }

        /// <summary>
        /// Returns null rather than throwing when the pupil has no tile, so it can be polled inside
        /// Until while the tiles load.
        /// </summary>
        private StudentItemViewModel Tile(Student student)
        {
            return _pupils.Students.FirstOrDefault(s => s.Student.Id == student.Id);
        }

        /// <summary>
        /// Takes the category's behaviour with the lowest Order; First throws if the category has
        /// none.
        /// </summary>
        private async Task<Behaviour> BehaviourAsync(BehaviourCategory category)
        {
            return (await Kernel.Get<IGetBehaviours>().GetBehavioursAsync(category.Id)).OrderBy(b => b.Order).First();
        }

        /// <summary>
        /// Posts to the pupils' view as if from the behaviours panel. The tests send a behaviour
        /// tuple, a detention tuple or the integer 0 this way.
        /// </summary>
        private static void SendFromBehaviours<T>(T value)
        {
            MessageCentreFactory.GetMessageCentre().Send(new ViewModelMessage<T>
            {
                To = typeof(IStudentViewModel),
                Value = value,
                From = typeof(IBehaviourViewModel)
            });
        }

        [Fact]
        public async Task SelectingAClassShowsEachPupilsLightAndPoints()
        {
            // History: _ann gets green twice, once alone and once with _ben. _ben also gets one
            // orange after that green.
            await LogInAsync(async () =>
            {
                var behaviours = Kernel.Get<ISetStudentBehaviour>();
                var green = await BehaviourAsync(_greens);
                await behaviours.SetStudentBehaviourAsync(new[] { _ann.Id }, green, _class.Id, _greens, _teacherId);
                await behaviours.SetStudentBehaviourAsync(new[] { _ann.Id, _ben.Id }, green, _class.Id, _greens, _teacherId);
                await behaviours.SetStudentBehaviourAsync(new[] { _ben.Id }, await BehaviourAsync(_oranges), _class.Id, _oranges, _teacherId);
            });

            Assert.Equal(new[] { "Ann", "Ben" }, _pupils.Students.Select(s => s.Student.FirstName));
            // Worked through: _ann's two greens give 2 points and leave no colour. _ben's one
            // green gives 1, so his orange adds no points, but it colours his tile with the orange
            // category's colour.
            Assert.Equal(2, Tile(_ann).TotalPoints);
            Assert.False(Tile(_ann).HasColour);
            Assert.Equal(1, Tile(_ben).TotalPoints);
            Assert.True(Tile(_ben).HasColour);
            Assert.Equal(_oranges.Colour, Tile(_ben).Colour);

            // Switching to the empty class 8C must clear every tile; the test ends once none is
            // left.
            _classes.SelectedClass = _classes.Classes.Single(c => c.Name == "8C");
            await Until(() => !_pupils.Students.Any());
        }

        [Fact]
        public async Task ABehaviourChosenForTheSelectedPupilsIsLoggedShownAndSynced()
        {
            await LogInAsync();
            var bullying = await BehaviourAsync(_reds);
            // Both tiles are selected so that the behaviour sent next applies to both pupils.
            Tile(_ann).IsSelected = true;
            Tile(_ben).IsSelected = true;

            // As the behaviours send it when one is chosen and the panel closes
            SendFromBehaviours(Tuple.Create(bullying, _reds, false));
            // Waiting for the value 2 at the main window lets the checks below run after the
            // handling is done.
            await Until(() => _mainWindow.Messages.Contains(2));

            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // One AppliedBehaviour per selected pupil; the ids are sorted on both sides, so
                // the order of storing does not matter.
                var logged = await repo.FindAllAsync(a => a.BehaviourId == bullying.Id);
                Assert.Equal(new[] { _ann.Id, _ben.Id }.OrderBy(i => i), logged.Select(a => a.StudentId).OrderBy(i => i));
            }
            // After logging, each tile shows the red colour and its selection is cleared for the
            // next choice.
            Assert.All(new[] { Tile(_ann), Tile(_ben) }, t =>
            {
                Assert.Equal(_reds.Colour, t.Colour);
                Assert.False(t.IsSelected);
            });
            // The first message the main window received carries the behaviour and category just
            // logged.
            var shown = (Tuple<Behaviour, BehaviourCategory>)_mainWindow.Messages.First();
            Assert.Equal(bullying.Id, shown.Item1.Id);
            Assert.Equal(_reds.Id, shown.Item2.Id);
            // a red behaviour makes an incident report for each pupil
            var reports = (await Kernel.Get<IGetIncidentReports>().GetIncidentReportsAsync()).ToArray();
            Assert.Equal(new[] { _ann.Id, _ben.Id }.OrderBy(i => i), reports.Select(r => r.PupilId).OrderBy(i => i));
            // The report names the pupil by first and last name; _ann's middle names are empty,
            // giving "Ann Ash".
            Assert.Equal("Ann Ash", reports.Single(r => r.PupilId == _ann.Id).Name);
        }

        [Fact]
        public async Task DetentionsAreBookedForTheSelectedPupils()
        {
            await LogInAsync();
            // IsDetention marks the behaviour so that the detention group stored below can hang
            // off it.
            var detention = new Behaviour { Id = Guid.NewGuid(), BehaviourCategoryId = _oranges.Id, Name = "Detention", IsActive = true, IsDetention = true };
            using (var repo = new RepositoryFactory<Behaviour>().GetRepository())
            {
                repo.Add(detention);
                await repo.CommitChangesAsync();
            }
            // the school's detention groups, stored as the sync stores them and offered as the behaviours panel offers them
            await Kernel.Get<IStoreApplicationSettings>().StoreDetentionGroupsAsync(new[]
            {
                new BehaviourDetentionGroup { Id = Guid.NewGuid(), BehaviourId = detention.Id, Name = "After school", IsDaySelection = true, IsLunchAfternoonSelection = true }
            });
            // Read back through IGetBehaviours, so the test passes the group object the behaviours
            // panel would pass.
            var afterSchool = (await Kernel.Get<IGetBehaviours>().GetDetentionGroupsAsync(detention.Id)).Single();
            Tile(_ben).IsSelected = true;
            // Tomorrow's UTC date; it must come back unchanged as SelectedDate and as the only
            // booked date.
            var day = DateTime.UtcNow.Date.AddDays(1);

            // Sending 0 locks the tiles. Selection changes made while locked are put back, as the
            // wait for _ben selected and _ann not selected shows.
            SendFromBehaviours(0);
            Assert.True(_pupils.IsLocked);
            Tile(_ben).IsSelected = false;
            Tile(_ann).IsSelected = true;
            await Until(() => Tile(_ben).IsSelected && !Tile(_ann).IsSelected);
            // The six-item tuple books the group on that day; the row it stores has IsAfternoon
            // set and IsLunch clear, as checked below.
            SendFromBehaviours(Tuple.Create(afterSchool, detention, _oranges, day, true, true));
            // Each booking sends 2 to the main window once, so the counts of 1 and then 2 tell the
            // two bookings apart.
            await Until(() => _mainWindow.Messages.Count(m => m.Equals(2)) == 1);
            // The five-item tuple has no group and no date, and books a second detention; after it
            // the tiles are unlocked, as checked below.
            SendFromBehaviours(Tuple.Create((BehaviourDetentionGroup)null, detention, _oranges, DateTime.MinValue, false));
            await Until(() => _mainWindow.Messages.Count(m => m.Equals(2)) == 2);

            Assert.False(_pupils.IsLocked);
            // _ben stays selected: the selection in place when the lock began is kept through both
            // bookings.
            Assert.True(Tile(_ben).IsSelected);
            using (var repo = new RepositoryFactory<AppliedDetention>().GetRepository())
            {
                var booked = (await repo.FindAllAsync(d => d.StudentId == _ben.Id)).ToList();
                // Two rows for _ben, one per booking: the dated one in the group, and the undated
                // one without a group.
                Assert.Equal(2, booked.Count);
                Assert.Contains(booked, d => d.DetentionGroupId == afterSchool.Id && d.SelectedDate == day && d.IsAfternoon && !d.IsLunch);
                Assert.Contains(booked, d => d.DetentionGroupId == Guid.Empty);
            }
            using (var repo = new RepositoryFactory<Event>().GetRepository())
            {
                // Each booking also writes one detention Event, two in all.
                Assert.Equal(2, (await repo.FindAllAsync(e => e.IsDetention)).Count());
            }
            // Only the booking made under afterSchool counts, so the pupils' booked dates for that
            // group are just the one day.
            Assert.Equal(new[] { day }, await Kernel.Get<IGetPupilBookedDetentions>()
                .GetPupilsBookedDetentionDatesFromLocalDataAsync(new[] { _ann.Id, _ben.Id }, afterSchool.Id));
        }

        [Fact]
        public async Task ClearingAPupilsColourCanBeUndone()
        {
            // History gives _ben one orange, so his tile starts coloured.
            await LogInAsync(async () =>
                await Kernel.Get<ISetStudentBehaviour>().SetStudentBehaviourAsync(new[] { _ben.Id }, await BehaviourAsync(_oranges), _class.Id, _oranges, _teacherId));
            Assert.True(Tile(_ben).HasColour);

            // Clearing through the tile's own command removes the colour and sends 2 to the main
            // window.
            Tile(_ben).ClearBehaviourCommand.Execute(null);
            await Until(() => !Tile(_ben).HasColour && _mainWindow.Messages.Contains(2));

            // Undo on the extended pane must restore the orange colour.
            _extended.UndoCommand.Execute(null);
            await Until(() => Tile(_ben).HasColour);

            Assert.Equal(_oranges.Colour, Tile(_ben).Colour);
            using (var repo = new RepositoryFactory<AppliedBehaviour>().GetRepository())
            {
                // Undo must also leave no AppliedBehaviour under the first special event id, not
                // only restore the colour.
                Assert.Empty(await repo.FindAllAsync(a => a.BehaviourId == SpecialEventIds.Ids[0]));
            }
        }
    }
}
