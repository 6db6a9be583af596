using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Logic.SyncTime.Interfaces;
using NorleLor.MessageCentre;
using NorleLor.MessageCentre.Interfaces;
using NorleLor.Models.StandardModels;
using NorleLor.ViewModels;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using Xunit;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The view models' jobs that need no WPF at run time, taken from the kernel with the logic classes it binds,
    /// joined through the message centre as the program joins them.
    /// </summary>
    public class ViewModelTests : TestFolder
    {
        /// <summary>
        /// Stands under the pupils' interface, to hear what the class list sends them, and keeps what is sent to it.
        /// </summary>
        private class Receiver : IMessageSubscriber
        {
            public readonly List<Tuple<Type, object>> Messages = new List<Tuple<Type, object>>();

            public Receiver(Type implements)
            {
                ((ISubscribe)MessageCentreFactory.GetMessageCentre()).Subscribe(this, implements);
            }

            public void Receive<T>(IMessage<T> message)
            {
                Messages.Add(Tuple.Create(message.From, (object)message.Value));
            }

            public Task ReceiveAsync<T>(IMessage<T> message)
            {
                Receive(message);
                return Task.CompletedTask;
            }
        }

        private static async Task Until(Func<bool> condition)
        {
            for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
            Assert.True(condition());
        }

        [Fact]
        public async Task BehaviourCustomisationSeedsTheDefaultsAndSavesADeactivatedBehaviour()
        {
            var extended = (ExtendedCompositeViewModel)Kernel.Get<IExtendedCompositeViewModel>();
            var vm = (BehaviourCustomisationViewModel)extended.BehaviourCustomisationViewModel;

            await vm.SetupAsync();
            await Until(() => vm.Behaviours != null && !vm.IsBusy && extended.BehaviourCategories.Count == 4);

            Assert.Equal(new[] { 0, 1, 2, 3 }, extended.BehaviourCategories.Select(c => c.Order));
            var item = vm.Behaviours.First(b => b.IsActive);
            vm.SetBehaviourCommand.Execute(item);
            Assert.True(vm.GetDataState());
            await vm.SaveAsync();

            Assert.False(vm.GetDataState());
            var behaviours = Kernel.Get<IGetBehaviours>();
            var saved = await behaviours.GetBehavioursAsync(vm.SelectedCategory.Id);
            Assert.False(saved.Single(b => b.Id == item.Behaviour.Id).IsActive);
            Assert.Equal(vm.Behaviours.Count - 1, saved.Count(b => b.IsActive));
            var offered = await behaviours.GetActiveBehavioursAsync(vm.SelectedCategory.Id, (await Kernel.Get<IAddClass>().AddAsync("7A")).CohortId);
            Assert.Equal(vm.Behaviours.Count - 1, offered.Count());
            Assert.DoesNotContain(offered, b => b.Id == item.Behaviour.Id);
        }

        [Fact]
        public async Task ClassListSendsTheSelectedClassToThePupils()
        {
            var classes = Kernel.Get<IAddClass>();
            await classes.AddAsync("7B");
            await classes.AddAsync("8C");
            var pupils = new Receiver(typeof(IStudentViewModel));
            var vm = (ClassViewModel)Kernel.Get<IClassViewModel>();

            await vm.SetupAsync();

            Assert.Equal(new[] { "7B", "8C" }, vm.Classes.Select(c => c.Name).OrderBy(n => n));
            var first = (Tuple<int, Class, DateTime, DateTime, bool>)pupils.Messages.Single().Item2;
            Assert.Equal(typeof(IClassViewModel), pupils.Messages.Single().Item1);
            Assert.Equal(1, first.Item1);
            Assert.Equal(vm.SelectedClass.Id, first.Item2.Id);

            vm.SelectedClass = vm.Classes.Single(c => c.Id != first.Item2.Id);

            var selected = (Tuple<int, Class, DateTime, DateTime, bool>)pupils.Messages.Last().Item2;
            Assert.Equal(2, pupils.Messages.Count);
            Assert.Equal(1, selected.Item1);
            Assert.Equal(vm.SelectedClass.Id, selected.Item2.Id);
        }

        [Fact]
        public async Task AccountPanelShowsTheLastSyncTime()
        {
            await Kernel.Get<IStoreApplicationSettings>().StoreBehaviourStepDownModeAsync(false);
            await Kernel.Get<ISetSyncTime>().SetLastSyncTimeAsync();
            var vm = (PasswordManageViewModel)Kernel.Get<IPasswordManageViewModel>();

            vm.Refresh();
            await Until(() => vm.LastSyncDate != null);

            var shown = DateTime.ParseExact(vm.LastSyncDate, "dd MMM yyyy - HH:mm", CultureInfo.CurrentCulture);
            Assert.InRange(DateTime.Now - shown, TimeSpan.Zero, TimeSpan.FromMinutes(2));
        }
    }
}
