/*
 * Runs ISyncManager against the WebApiStandIn fixture, whose store is reset before each test, then
 * checks the local database through ReadAllAsync. A sync is started either with InitAsync, whose
 * end is awaited through SyncCompletedHandler with a 30-second limit, or directly with
 * SyncNowAsync and GetInitData. LogAsync finds the behaviour, category, pupil and class by name in
 * the local database, so tests that log fill that database from the server first. The tests also
 * cover the free-to-school upgrade as the login view performs it, a sync after the server stops,
 * and the admin view's handling of outstanding incident reports.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.ViewModels;
using NorleLor.ViewModels.ExtendedWindowViewModels;
using NorleLor.ViewModels.Interfaces;
using NorleLor.ViewModels.Interfaces.ExpandedWindowInterfaces;
using NorleLor.ViewModels.SyncManager.Interfaces;
using Xunit;
using static TracktItLights.Tests.WebApiStandIn;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The school edition's sync, the upgrade that starts it, a sync with no server, and the local incident
    /// reports of the school edition, against the web API and sign-in stand-in
    /// </summary>
    public class SyncManagerTests : TestFolder, IClassFixture<WebApiStandIn>
    {
        private readonly WebApiStandIn _server;

        public SyncManagerTests(WebApiStandIn server)
        {
            _server = server;
            // xUnit constructs the class once per test, so each test starts from freshly seeded
            // server data.
            _server.Store.Reset();
        }

        /// <summary>
        /// Logs the local behaviour on the local pupil in the local class through BehaviourManager, taken from the kernel
        /// </summary>
        private async Task<Event> LogAsync(string behaviourName, string pupilName, string className, string teacherId)
        {
            // ReadAllAsync reads every row of a table, and Single fails the test unless exactly
            // one row has the given name.
            var behaviour = (await ReadAllAsync<Behaviour>()).Single(b => b.Name == behaviourName);
            var category = (await ReadAllAsync<BehaviourCategory>()).Single(c => c.Id == behaviour.BehaviourCategoryId);
            var pupil = (await ReadAllAsync<Student>()).Single(s => s.FirstName == pupilName);
            var inClass = (await ReadAllAsync<Class>()).Single(c => c.Name == className);
            return await Kernel.Get<ISetStudentBehaviour>().SetStudentBehaviourAsync(new[] { pupil.Id }, behaviour, inClass.Id, category, teacherId);
        }

        [Fact]
        public async Task SchoolSignInRefreshFillsTheLocalDatabaseAndALoggedBehaviourReachesTheServer()
        {
            // Set on the server before sign-in, so the synced school settings must carry it down.
            _server.Store.Data.School.IsDisableBehaviourStepDown = true;
            var teacherId = await SignInAsync(Kernel);
            var sync = Kernel.Get<ISyncManager>();
            var refreshed = false;
            var completed = new TaskCompletionSource<bool>();
            // The handlers are attached before InitAsync so no event is missed. TrySetResult
            // ignores any completion after the first.
            sync.HasRefreshAllDataHandler += (s, e) => refreshed = true;
            sync.SyncCompletedHandler += (s, e) => completed.TrySetResult(true);

            // InitAsync is called without await; the test waits on the completion event instead,
            // and WaitAsync throws a TimeoutException after 30 seconds.
            sync.InitAsync(true);
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));

            Assert.True(refreshed);
            var school = _server.Store.Data;
            // The local database must mirror the server: the teacher's two classes, exactly the
            // teacher's pupils, and as many categories, behaviours, class behaviours, detention
            // groups and locations as the server holds.
            Assert.Equal(new[] { "7 Maths", "7A" }, (await ReadAllAsync<Class>()).Select(c => c.Name).OrderBy(n => n));
            Assert.Equal(_server.Store.GetTeacherPupils(Guid.Parse(teacherId)).Select(p => p.Id).OrderBy(id => id),
                (await ReadAllAsync<Student>()).Select(p => p.Id).OrderBy(id => id));
            Assert.Equal(school.BehaviourCategories.Count, (await ReadAllAsync<BehaviourCategory>()).Length);
            Assert.Equal(school.Behaviours.Count, (await ReadAllAsync<Behaviour>()).Length);
            Assert.Equal(school.ClassBehaviours.Count, (await ReadAllAsync<ClassBehaviour>()).Length);
            Assert.Equal(school.DetentionGroups.Count, (await ReadAllAsync<BehaviourDetentionGroup>()).Length);
            Assert.Equal(school.Locations.Count, (await ReadAllAsync<Location>()).Length);
            Assert.True((await ReadAllAsync<SchoolSetting>()).Single().IsDisableBehaviourStepDown);
            // The sync also downloads icons into Pictures/icons under the test folder.
            Assert.True(File.Exists(Path.Combine(Folder, "Pictures", "icons", "GoodWork.png")));

            var logged = await LogAsync("Working hard", "Ann", "7A", teacherId);
            // Logging queues the event as one RecentLoggedEvent. SyncNowAsync uploads it and
            // empties the queue, and the event and its applied behaviour then appear in the
            // server's store.
            Assert.Single(await ReadAllAsync<RecentLoggedEvent>());
            await sync.SyncNowAsync();

            Assert.Contains(school.Events, e => e.Id == logged.Id);
            Assert.Contains(school.AppliedBehaviours, a => a.EventId == logged.Id);
            Assert.Empty(await ReadAllAsync<RecentLoggedEvent>());
        }

        [Fact]
        public async Task UpgradingAFreeAccountSetsTheSchoolFlagAndSyncs()
        {
            var credentials = Kernel.Get<ILoginUser>();
            // The ILoginUser instance is cast to ICreateUser, so here both interfaces come from
            // one object.
            await ((ICreateUser)credentials).CreateUserAsync("ann", "ann@school.example", "Hill School", Secure("apple"), new[] { "First pet?" }, new[] { "Rex" });
            await Kernel.Get<IAddClass>().AddAsync("My own class");
            var login = (LoginViewModel)Kernel.Get<ILoginViewModel>();
            Assert.True(login.IsFreeVersion);

            // the calls OnUpradeToSchool makes below its PasswordBox
            var authenticate = Kernel.Get<IAuthenticate>();
            Assert.True(await ((IHttpVerbs)authenticate).HasLoginServiceConnctionAsync());
            Assert.True(await ((IHttpVerbs)authenticate).HasConnectionAsync());
            Assert.True(await authenticate.AuthenticateAsync(TEACHER, Secure(PASSWORD)));
            login.LoggedInUserId = await credentials.LoginUserAsync(TEACHER, Secure(PASSWORD), false);
            Assert.Equal(_server.Store.Data.Users.Single(u => u.UserName == TEACHER).TeacherId.ToString("D"), login.LoggedInUserId);
            await authenticate.SetupAccessTokensAsync();
            // SetApplicationAsPro clears IsFreeVersion.
            login.SetApplicationAsPro();
            Assert.False(login.IsFreeVersion);

            // then MainWindowCompositeViewModel.StartSync(true)
            var sync = Kernel.Get<ISyncManager>();
            var completed = new TaskCompletionSource<bool>();
            sync.SyncCompletedHandler += (s, e) => completed.TrySetResult(true);
            sync.InitAsync(true);
            sync.Start();
            await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // Stop is called only after the first completion has been seen.
            sync.Stop();

            // The class made in the free edition is gone, and only the server's two classes
            // remain.
            Assert.Equal(new[] { "7 Maths", "7A" }, (await ReadAllAsync<Class>()).Select(c => c.Name).OrderBy(n => n));
        }

        [Fact]
        public async Task SyncWithTheServerStoppedRaisesNoExceptionReportsNoConnectionAndKeepsTheQueue()
        {
            using (var server = new WebApiStandIn())
            {
                var teacherId = await SignInAsync(Kernel);
                var sync = Kernel.Get<ISyncManager>();
                Assert.True(await sync.GetInitData());
                await LogAsync("Talking", "Cara", "7A", teacherId);
                // Stopped after the event is logged, so the queued event has no server to reach.
                server.Stop();

                var completed = 0;
                sync.SyncCompletedHandler += (s, e) => completed++;
                await sync.SyncNowAsync();
                Assert.False(await sync.GetInitData());

                // The two calls together must raise the completion event twice, without throwing.
                Assert.Equal(2, completed);
                // The event stays queued, and the two classes from the earlier GetInitData remain.
                Assert.Single(await ReadAllAsync<RecentLoggedEvent>());
                Assert.Equal(2, (await ReadAllAsync<Class>()).Length);
            }
        }

        [Fact]
        public async Task TheAdminViewListsCompletesAndDeletesTheOutstandingReports()
        {
            var teacherId = await SignInAsync(Kernel);
            Assert.True(await Kernel.Get<ISyncManager>().GetInitData());
            await LogAsync("Bullying", "Ann", "7A", teacherId);
            await LogAsync("Bullying", "Bo", "7A", teacherId);

            // a red behaviour's report is completed at once; nothing in the program leaves one outstanding, so the
            // test takes the two back to outstanding in the database
            using (var repository = new RepositoryFactory<IncidentReport>().GetRepository())
            {
                // Marks every stored report as not complete, with one commit after the loop.
                foreach (var report in await repository.AllAsync())
                {
                    report.IsComplete = false;
                    repository.Update(report);
                }

                await repository.CommitChangesAsync();
            }
            Assert.Equal(2, await Kernel.Get<IGetIncidentDetails>().GetOutstandingIncidentCount());

            var admin = (AdminViewModel)Kernel.Get<IAdminViewModel>();
            await admin.SetupAsync();
            // The view's loading is awaited by polling until it is not busy and a report with a
            // name is selected.
            await Until(() => !admin.IsBusy && admin.SelectedReport?.Name != null, 1000);

            Assert.Equal(2, admin.OutstandingCount);
            var classroom = _server.Store.Data.Locations.Single(l => l.Name == "Classroom (in lesson)");
            // The selected report carries the seeded "Classroom (in lesson)" location.
            Assert.Equal(classroom.Id, admin.SelectedReport.LocationId);
            var completing = admin.SelectedReport.ReportId;
            // Completing the selected report lowers the outstanding count from 2 to 1.
            admin.CompleteReportCommand.Execute(null);
            await Until(() => admin.OutstandingCount == 1 && !admin.IsBusy, 1000);

            var deleting = admin.OutstandingReports.Single();
            // Deleting takes two steps: the report's command shows the confirmation message, and
            // ExecuteDeleteReportCommand performs the delete.
            deleting.DeleteReportCommand.Execute(null);
            Assert.True(admin.ShowDeleteIncidentReportMessage);
            admin.ExecuteDeleteReportCommand.Execute(null);
            await Until(() => admin.OutstandingCount == 0 && !admin.IsBusy, 1000);

            // Only the completed report is left in the database, still complete and with the
            // classroom location.
            var left = (await ReadAllAsync<IncidentReport>()).Single();
            Assert.Equal(completing, left.Id);
            Assert.True(left.IsComplete);
            Assert.Equal(classroom.Id, left.Location);
        }
    }
}
