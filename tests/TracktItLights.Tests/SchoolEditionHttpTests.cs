using System;
using System.Linq;
using System.Threading.Tasks;
using Ninject;
using NorleLor.Logic.DetentionManagement.Interfaces;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.IncidentReporting.Interfaces;
using NorleLor.Logic.Logging.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.Logic.Reporting.Interfaces;
using NorleLor.Logic.SyncManagement.Interfaces;
using NorleLor.Logic.TeacherManagement.Interfaces;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.Repository.Interfaces;
using NorleLor.ViewModels.SyncManager.Interfaces;
using NorleLor.WebApi.StandIn;
using Xunit;
using static TracktItLights.Tests.WebApiStandIn;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The school edition's jobs over HTTP, through the logic classes taken from the kernel, against the web API and
    /// sign-in stand-in
    /// </summary>
    public class SchoolEditionHttpTests : TestFolder, IClassFixture<WebApiStandIn>
    {
        /// <summary>
        /// xUnit gives the same fixture instance to every test in this class.
        /// </summary>
        private readonly WebApiStandIn _server;

        public SchoolEditionHttpTests(WebApiStandIn server)
        {
            _server = server;
            // xUnit constructs the class once per test, so the reset runs before each one. Without
            // it, the login-log entries and uploads of one test would break the Single checks of
            // the next.
            _server.Store.Reset();
        }

        /// <summary>
        /// Classes and pupils are looked up in the server's seeded data, not in the local database.
        /// Single fails the test if a name is missing or repeated.
        /// </summary>
        private SchoolClass ClassNamed(string name) => _server.Store.Data.Classes.Single(c => c.Name == name);

        private Student PupilNamed(string firstName) => _server.Store.Data.Students.Single(s => s.FirstName == firstName);

        private static async Task<Tuple<Behaviour, BehaviourCategory>> LocalBehaviourAsync(string name)
        {
            // Reads the behaviour by name, then its category by the behaviour's
            // BehaviourCategoryId. Both reads use the local database, which must already hold the
            // synced school data.
            using (var behaviours = new RepositoryFactory<Behaviour>().GetRepository())
            using (var categories = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                var behaviour = await behaviours.FindAsync(b => b.Name == name);
                return Tuple.Create(behaviour, await categories.FindAsync(c => c.Id == behaviour.BehaviourCategoryId));
            }
        }

        private async Task LogAsync(string behaviourName, string teacherId, Guid classId, params Student[] pupils)
        {
            var behaviour = await LocalBehaviourAsync(behaviourName);
            // Logs one behaviour on all the given pupils, and fails the test if
            // SetStudentBehaviourAsync returns null.
            Assert.NotNull(await Kernel.Get<ISetStudentBehaviour>().SetStudentBehaviourAsync(pupils.Select(p => p.Id).ToArray(), behaviour.Item1, classId, behaviour.Item2, teacherId));
        }

        [Fact]
        public async Task SchoolSignInStoresTheTokensAndTeacherIdAndRefreshesAnExpiredToken()
        {
            // SignInAsync returns the teacher id from the login. It must equal the user's
            // TeacherId in the "D" format: hyphenated, with no braces.
            var teacherId = await SignInAsync(Kernel);

            Assert.Equal(_server.Store.Data.Users.Single(u => u.UserName == TEACHER).TeacherId.ToString("D"), teacherId);
            var users = Kernel.Get<IUserRepositoryFactory>();
            var tokens = await users.GetRepository().GetUserTokensAsync();
            Assert.False(string.IsNullOrEmpty(tokens.AccessToken));
            Assert.False(string.IsNullOrEmpty(tokens.RefreshToken));
            Assert.True(tokens.TokenExpiry > DateTime.UtcNow);
            // Signing in writes exactly one login-log entry, of kind premium, for the teacher.
            var entry = _server.Store.LoginLog.Single();
            Assert.Equal(new[] { "premium", TEACHER }, new[] { entry.Kind, entry.UserName });

            // Moving the expiry back a minute makes the stored tokens expired, so
            // SetupAccessTokensAsync must use the refresh token. The class request must still
            // succeed, and a new token pair must be stored.
            await users.GetRepository().UpdateUserTokensAsync(tokens.AccessToken, tokens.RefreshToken, DateTime.UtcNow.AddMinutes(-1));
            var authenticate = Kernel.Get<IAuthenticate>();
            await authenticate.SetupAccessTokensAsync();

            Assert.Equal(2, (await Kernel.Get<IGetTeacherClassesAsync>().GetTeacherClassesAsync()).Count());
            var refreshed = await users.GetRepository().GetUserTokensAsync();
            Assert.NotEqual(tokens.AccessToken, refreshed.AccessToken);
            Assert.NotEqual(tokens.RefreshToken, refreshed.RefreshToken);
            Assert.True(refreshed.TokenExpiry > DateTime.UtcNow);
            // GetToken hands out the refreshed access token, so later requests use the new one.
            Assert.Equal(refreshed.AccessToken, authenticate.GetToken());
        }

        [Fact]
        public async Task UserWhoIsNotAnActiveTeacherIsRefusedTheSchoolEdition()
        {
            // The server accepts the expired teacher's password, yet LoginUserAsync returns an
            // empty string instead of a teacher id. That empty string is how the refusal shows.
            Assert.True(await Kernel.Get<IAuthenticate>().AuthenticateAsync(EXPIRED_TEACHER, Secure(PASSWORD)));

            Assert.Equal(string.Empty, await Kernel.Get<ILoginUser>().LoginUserAsync(EXPIRED_TEACHER, Secure(PASSWORD), false));
        }

        [Fact]
        public async Task TemporaryClassIsCreatedWithItsPupilsAndShownAmongTheTeachersClasses()
        {
            await SignInAsync(Kernel);
            var teachers = Kernel.Get<IGetTeacherClassesAsync>();
            var year = (await Kernel.Get<IGetTeacherYears>().GetTeacherYearsAsync()).Single(y => y.Name == "Year 7");
            var found = (await Kernel.Get<IGetPupilsBySearch>().GetPupilsBySearchAsync("lee")).ToList();

            // Searching for "lee" finds the two pupils with that surname, Ann then Bo.
            Assert.Equal(new[] { "Ann", "Bo" }, found.Select(p => p.FirstName));
            Assert.True(await Kernel.Get<ICreateTemporaryClass>().CreateTemporaryClassAsync("Lee catch-up", year.Id, found.Select(p => p.Id)));

            var created = (await teachers.GetTeacherClassesAsync()).Single(c => c.Name == "Lee catch-up");
            Assert.True(created.IsTemp);
            // The two seeded classes plus the new one make three.
            Assert.Equal(3, (await teachers.GetTeacherClassesAsync()).Count());
            // Both sides are sorted by id, so the order of the server's class list plays no part.
            Assert.Equal(found.Select(p => p.Id).OrderBy(id => id), (await teachers.GetClassPupilsAsync(created.Id)).Select(p => p.Id).OrderBy(id => id));
        }

        [Fact]
        public async Task BookedDetentionDatesComeBackForTheGroup()
        {
            var teacherId = await SignInAsync(Kernel);
            var download = Kernel.Get<IHttpGetBehaviours>();
            // Single fails if the seed has no group marked IsDaySelection, or more than one.
            var group = (await download.GetDetentionGroupsAsync()).Single(g => g.IsDaySelection);
            var detention = (await download.GetDetentionBehavioursAsync()).Single();
            // Three days ahead, so the booking lies in the future.
            var day = DateTime.Today.AddDays(3);

            Assert.NotNull(await Kernel.Get<ISetStudentBehaviour>().SetStudentDetentionAsync(new[] { PupilNamed("Ann").Id }, group, detention, ClassNamed("7A").Id, teacherId, day));
            Assert.True(await Kernel.Get<IHttpUploadAppliedBehaviours>().UploadDataAsync());

            var detentions = Kernel.Get<IGetPupilBookedDetentions>();
            Assert.False(await detentions.GetIsSchoolAllowedMultipleDetentionsAsync());
            // Asking for Ann and Bo together gives Ann's single date, and asking for Bo alone
            // gives none. The dates therefore come from the pupils' own bookings, not from the
            // group.
            Assert.Equal(new[] { day }, await detentions.GetPupilsBookedDetentionDatesAsync(new[] { PupilNamed("Ann").Id, PupilNamed("Bo").Id }, group.Id));
            Assert.Empty(await detentions.GetPupilsBookedDetentionDatesAsync(new[] { PupilNamed("Bo").Id }, group.Id));
        }

        [Fact]
        public async Task UploadedRedIncidentReportIsListedAsCompletedAndUpdated()
        {
            var teacherId = await SignInAsync(Kernel);
            // GetInitData pulls down the school's behaviours, which LogAsync needs in order to
            // find Bullying locally.
            Assert.True(await Kernel.Get<ISyncManager>().GetInitData());
            await LogAsync("Bullying", teacherId, ClassNamed("7A").Id, PupilNamed("Ann"));
            // Uploads the completed reports, then clears the completed reports held locally.
            Assert.True(await Kernel.Get<IHttpUploadIncidentReports>().UploadCompletedIncidentReportsAsync());
            await Kernel.Get<IClearUploads>().ClearCompleteIncidentReports();

            // as the admin view takes them
            var verbs = Kernel.Get<IHttpVerbs>();
            var reports = Kernel.Get<IGetIncidentReports>();
            var details = Kernel.Get<IGetIncidentDetails>();
            // Logging Bullying on Ann produces exactly one completed report.
            var report = (await Kernel.Get<IGetCompletedIncidentReports>().GetCompletedIncidentReportsAsync(verbs)).Single();
            Assert.Equal("Ann Lee", report.Name);
            Assert.Equal("Bullying", report.Incident.Name);
            Assert.Equal("#CC1E1C", report.Incident.Colour);
            Assert.Equal("Alex Morgan", report.Teacher.Name);
            // A null Length in the JSON is read as an empty string, so a report with no length
            // gives "" and not null.
            Assert.Equal(string.Empty, Newtonsoft.Json.JsonConvert.DeserializeObject<PhysicalReport>("{\"Length\":null}").Length);
            Assert.Equal(1, await details.GetOutstandingIncidentCount());

            var update = new UpdateIncidentReport { Id = report.Id, Comments = "{\"GeneralComment\":\"Spoke to parents\"}", LocationId = _server.Store.Data.Locations[0].Id };
            Assert.True(await reports.UpdateCompletedIncidentReportAsync(verbs, update));
            // The same update sent a second time returns false. The report then leaves the
            // completed list, and the outstanding count falls from 1 to 0.
            Assert.False(await reports.UpdateCompletedIncidentReportAsync(verbs, update));
            Assert.Empty(await Kernel.Get<IGetCompletedIncidentReports>().GetCompletedIncidentReportsAsync(verbs));
            Assert.Equal(0, await details.GetOutstandingIncidentCount());
        }

        [Fact]
        public async Task FreeRegistrationUsageLogReachesTheServer()
        {
            // Creates a local free-edition user whose name and email the login logging below
            // sends.
            await Kernel.Get<ICreateUser>().CreateUserAsync("ann", "ann@school.example", "Hill School", Secure("apple"), new[] { "First pet?" }, new[] { "Rex" });

            Assert.True(await Kernel.Get<IUserLoginLogging>().LogUserLoginFree("ann"));

            var entry = _server.Store.LoginLog.Single();
            // The entry has kind "free" and carries the email and this machine's name from
            // Environment.MachineName.
            Assert.Equal(new[] { "free", "ann", "ann@school.example", Environment.MachineName }, new[] { entry.Kind, entry.UserName, entry.Email, entry.MachineId });
        }

        [Fact]
        public async Task OverviewCountsTheUploadedEvents()
        {
            var teacherId = await SignInAsync(Kernel);
            Assert.True(await Kernel.Get<ISyncManager>().GetInitData());
            // Three events in all: Working hard on Ann and Bo in 7A, Talking on Cara in 7A, and
            // Working hard on Ann in 7 Maths.
            await LogAsync("Working hard", teacherId, ClassNamed("7A").Id, PupilNamed("Ann"), PupilNamed("Bo"));
            await LogAsync("Talking", teacherId, ClassNamed("7A").Id, PupilNamed("Cara"));
            await LogAsync("Working hard", teacherId, ClassNamed("7 Maths").Id, PupilNamed("Ann"));
            Assert.True(await Kernel.Get<IHttpUploadAppliedBehaviours>().UploadDataAsync());

            var overview = Kernel.Get<IHttpGetOverview>();
            // A window of one day either side of now takes in the events just logged.
            DateTime from = DateTime.UtcNow.AddDays(-1), to = DateTime.UtcNow.AddDays(1);
            var classId = ClassNamed("7A").Id;
            var pie = (await overview.GetClassAsync(classId, 0, from, to)).Single().Reports.Single().PieItems;
            // For 7A, the pie in order counts 2 for Working hard (two pupils), 1 for Talking, then
            // 0 and 0. Ann's 7 Maths event is not counted.
            Assert.Equal(new[] { 2, 1, 0, 0 }, pie.OrderBy(p => p.Order).Select(p => p.Value));
            // With 1 as the second argument, the pie holds only Talking.
            Assert.Equal("Talking", (await overview.GetClassAsync(classId, 1, from, to)).Single().Reports.Single().PieItems.Single().Title);
            Assert.Equal(2, (await overview.GetClassTotalScore(from, to, classId)).Total);
            // Ann's total takes in her events in both 7A and 7 Maths.
            Assert.Equal(2, (await overview.GetPupilTotalScore(from, to, PupilNamed("Ann").Id)).Total);
            Assert.Equal(3, (await overview.GetEventLogs("0", from, to, classId, Guid.Empty)).Count());
            Assert.Equal(4, (await overview.GetEventConsolidatedLogs("0", from, to, classId, Guid.Empty)).Count());
        }

        [Fact]
        public async Task WithTheServerStoppedCallsGiveNullOrFalseAndTheRefreshReportsNoConnection()
        {
            using (var server = new WebApiStandIn())
            {
                await SignInAsync(Kernel);
                var users = Kernel.Get<IUserRepositoryFactory>();
                // The tokens are read before the stop, so the refresh below is tried with a real
                // refresh token.
                var tokens = await users.GetRepository().GetUserTokensAsync();
                server.Stop();

                var verbs = Kernel.Get<IHttpVerbs>();
                // With no server, the checks return false and the requests return null or false
                // rather than throwing.
                Assert.False(await verbs.HasLoginServiceConnctionAsync());
                Assert.False(await verbs.HasConnectionAsync());
                Assert.Null(await Kernel.Get<IGetTeacherClassesAsync>().GetTeacherClassesAsync());
                Assert.False(await Kernel.Get<IAssignClassToTeacherTemporary>().AssignClassToTeacherTemporaryAsync(Guid.NewGuid()));
                Assert.Null(await Kernel.Get<IGetCompletedIncidentReports>().GetCompletedIncidentReportsAsync(verbs));
                Assert.True((await new HttpRepositoryFactory().GetRepository().RefreshTokenAsync(tokens.RefreshToken)).NoConnection);

                // Making the stored tokens expired makes SetupAccessTokensAsync attempt a refresh
                // that cannot reach the server.
                await users.GetRepository().UpdateUserTokensAsync(tokens.AccessToken, tokens.RefreshToken, DateTime.UtcNow.AddMinutes(-1));
                await Kernel.Get<IAuthenticate>().SetupAccessTokensAsync();
                Assert.Null(await Kernel.Get<IGetTeacherYears>().GetTeacherYearsAsync());
                Assert.False(await verbs.HttpPost(new { }, "/logging/premium"));
                // A failed post sets NoConnection on the same verbs object.
                Assert.True(verbs.NoConnection);
                await Kernel.Get<IHttpGetIcons>().DownloadIconsAsync();
                // The failed refresh and icon download leave the stored access token unchanged.
                Assert.Equal(tokens.AccessToken, (await users.GetRepository().GetUserTokensAsync()).AccessToken);
            }
        }

        [Fact]
        public async Task WrongPasswordIsRefusedAndNoLocalUserIsMade()
        {
            Assert.False(await Kernel.Get<IAuthenticate>().AuthenticateAsync(TEACHER, Secure("wrong")));
            Assert.False(Kernel.Get<ICreateUser>().DoUsersExist());
        }
    }
}
