/*
 * Drives two view models taken from a fresh kernel and checks their results against the logic
 * classes and the stored data. Loading runs in the background, so each test polls with Until
 * before it asserts. The first test toggles, cancels and saves a behaviour, then reads it back.
 * The second refreshes the account panel before and after a sync time is set.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Logic.SyncTime.Interfaces;
using NorleLor.ViewModels.ExtendedWindowViewModels;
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
        [Fact]
        public async Task BehaviourCustomisationSeedsTheDefaultsAndSavesADeactivatedBehaviour()
        {
            var extended = (ExtendedCompositeViewModel)Kernel.Get<IExtendedCompositeViewModel>();
            var vm = (BehaviourCustomisationViewModel)extended.BehaviourCustomisationViewModel;

            await vm.SetupAsync();
            // The test waits until the behaviours are loaded, the view model is idle and the four
            // default categories exist.
            await Until(() => vm.Behaviours != null && !vm.IsBusy && extended.BehaviourCategories.Count == 4);

            Assert.Equal(new[] { 0, 1, 2, 3 }, extended.BehaviourCategories.Select(c => c.Order));
            var item = vm.Behaviours.First(b => b.IsActive);
            vm.SetBehaviourCommand.Execute(item);
            // The command turns the item off; Cancel must turn it back on and clear the changed
            // state.
            vm.Cancel();
            Assert.True(item.IsActive);
            Assert.False(vm.GetDataState());
            vm.SetBehaviourCommand.Execute(item);
            Assert.True(vm.GetDataState());
            await vm.SaveAsync();

            Assert.False(vm.GetDataState());
            var behaviours = Kernel.Get<IGetBehaviours>();
            var saved = await behaviours.GetBehavioursAsync(vm.SelectedCategory.Id);
            Assert.False(saved.Single(b => b.Id == item.Behaviour.Id).IsActive);
            // Every other behaviour in the category stays active, so the active count is one less
            // than the list.
            Assert.Equal(vm.Behaviours.Count - 1, saved.Count(b => b.IsActive));
            // A newly added class supplies a cohort id, and the deactivated behaviour must not be
            // offered for it.
            var offered = await behaviours.GetActiveBehavioursAsync(vm.SelectedCategory.Id, (await Kernel.Get<IAddClass>().AddAsync("7A")).CohortId);
            Assert.Equal(vm.Behaviours.Count - 1, offered.Count());
            Assert.DoesNotContain(offered, b => b.Id == item.Behaviour.Id);
        }

        [Fact]
        public async Task AccountPanelShowsTheLastSyncTime()
        {
            await Kernel.Get<IStoreApplicationSettings>().StoreBehaviourStepDownModeAsync(false);
            var vm = (PasswordManageViewModel)Kernel.Get<IPasswordManageViewModel>();
            vm.Refresh();
            // Before any sync the panel shows year 1, the default date.
            await Until(() => vm.LastSyncDate != null);
            var never = vm.LastSyncDate;

            await Kernel.Get<ISetSyncTime>().SetLastSyncTimeAsync();
            vm.Refresh();
            await Until(() => vm.LastSyncDate != never);

            Assert.Equal(1, DateTime.ParseExact(never, "dd MMM yyyy - HH:mm", CultureInfo.CurrentCulture).Year);
            var shown = DateTime.ParseExact(vm.LastSyncDate, "dd MMM yyyy - HH:mm", CultureInfo.CurrentCulture);
            // The shown text drops the seconds, so it trails the clock by under a minute. For
            // example, 10:15:40 shown as 10:15 is 40 seconds behind, which falls within the range.
            Assert.InRange(DateTime.Now - shown, TimeSpan.Zero, TimeSpan.FromMinutes(2));
        }
    }
}
