using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorleLor.Logic.DetentionManagement;
using NorleLor.Logic.Functions;
using NorleLor.Logic.IncidentReporting;
using NorleLor.Logic.Logging;
using NorleLor.Logic.Reporting;
using NorleLor.Logic.SyncManagement;
using NorleLor.Logic.TeacherManagement;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;
using NorleLor.Repository;
using NorleLor.WebApi.StandIn;
using Xunit;
using static TracktItLights.Tests.WebApiStandIn;

namespace TracktItLights.Tests
{
    /// <summary>
    /// The school edition's jobs over HTTP, through the logic classes as the DI module binds them, against the web API
    /// and sign-in stand-in
    /// </summary>
    public class SchoolEditionHttpTests : TestFolder, IClassFixture<WebApiStandIn>
    {
        private readonly WebApiStandIn _server;

        public SchoolEditionHttpTests(WebApiStandIn server)
        {
            _server = server;
            _server.Store.Reset();
        }

        private SchoolClass ClassNamed(string name) => _server.Store.Data.Classes.Single(c => c.Name == name);

        private Student PupilNamed(string firstName) => _server.Store.Data.Students.Single(s => s.FirstName == firstName);

        private static BehaviourManager NewBehaviourManager()
        {
            var authenticate = NewAuthenticationManager();
            return new BehaviourManager(authenticate, new StudentStateManager(),
                new IncidentReportingManager(new IncidentDetails(authenticate, new UserRepositoryFactory(new Hasher()))));
        }

        private static async Task<Tuple<Behaviour, BehaviourCategory>> LocalBehaviourAsync(string name)
        {
            using (var behaviours = new RepositoryFactory<Behaviour>().GetRepository())
            using (var categories = new RepositoryFactory<BehaviourCategory>().GetRepository())
            {
                var behaviour = await behaviours.FindAsync(b => b.Name == name);
                return Tuple.Create(behaviour, await categories.FindAsync(c => c.Id == behaviour.BehaviourCategoryId));
            }
        }

        private static async Task LogAsync(string behaviourName, string teacherId, Guid classId, params Student[] pupils)
        {
            var behaviour = await LocalBehaviourAsync(behaviourName);
            Assert.NotNull(await NewBehaviourManager().SetStudentBehaviourAsync(pupils.Select(p => p.Id).ToArray(), behaviour.Item1, classId, behaviour.Item2, teacherId));
        }

        [Fact]
        public async Task SchoolSignInStoresTheTokensAndTeacherIdAndRefreshesAnExpiredToken()
        {
            var teacherId = await SignInAsync();

            Assert.Equal(_server.Store.Data.Users.Single(u => u.UserName == TEACHER).TeacherId.ToString("D"), teacherId);
            var users = new UserRepositoryFactory(new Hasher());
            var tokens = await users.GetRepository().GetUserTokensAsync();
            Assert.False(string.IsNullOrEmpty(tokens.AccessToken));
            Assert.False(string.IsNullOrEmpty(tokens.RefreshToken));
            Assert.True(tokens.TokenExpiry > DateTime.UtcNow);

            await users.GetRepository().UpdateUserTokensAsync(tokens.AccessToken, tokens.RefreshToken, DateTime.UtcNow.AddMinutes(-1));
            var authenticate = NewAuthenticationManager();
            await authenticate.SetupAccessTokensAsync();

            Assert.Equal(2, (await new TeacherManager(authenticate).GetTeacherClassesAsync()).Count());
            var refreshed = await users.GetRepository().GetUserTokensAsync();
            Assert.NotEqual(tokens.AccessToken, refreshed.AccessToken);
            Assert.NotEqual(tokens.RefreshToken, refreshed.RefreshToken);
            Assert.True(refreshed.TokenExpiry > DateTime.UtcNow);
            Assert.Equal(refreshed.AccessToken, authenticate.GetToken());
        }

        [Fact]
        public async Task UserWhoIsNotAnActiveTeacherIsRefusedTheSchoolEdition()
        {
            Assert.True(await NewAuthenticationManager().AuthenticateAsync(EXPIRED_TEACHER, Secure(PASSWORD)));

            Assert.Equal(string.Empty, await new CredentialManager(new UserRepositoryFactory(new Hasher())).LoginUserAsync(EXPIRED_TEACHER, Secure(PASSWORD), false));
        }

        [Fact]
        public async Task TemporaryClassIsCreatedWithItsPupilsAndShownAmongTheTeachersClasses()
        {
            await SignInAsync();
            var teachers = new TeacherManager(NewAuthenticationManager());
            var year = (await teachers.GetTeacherYearsAsync()).Single(y => y.Name == "Year 7");
            var found = (await teachers.GetPupilsBySearchAsync("lee")).ToList();

            Assert.Equal(new[] { "Ann", "Bo" }, found.Select(p => p.FirstName));
            Assert.True(await teachers.CreateTemporaryClassAsync("Lee catch-up", year.Id, found.Select(p => p.Id)));

            var created = (await teachers.GetTeacherClassesAsync()).Single(c => c.Name == "Lee catch-up");
            Assert.True(created.IsTemp);
            Assert.Equal(3, (await teachers.GetTeacherClassesAsync()).Count());
            Assert.Equal(found.Select(p => p.Id).OrderBy(id => id), (await teachers.GetClassPupilsAsync(created.Id)).Select(p => p.Id).OrderBy(id => id));
        }

        [Fact]
        public async Task BookedDetentionDatesComeBackForTheGroup()
        {
            var teacherId = await SignInAsync();
            var download = new SyncDown(NewAuthenticationManager());
            var group = (await download.GetDetentionGroupsAsync()).Single(g => g.IsDaySelection);
            var detention = (await download.GetDetentionBehavioursAsync()).Single();
            var day = DateTime.Today.AddDays(3);

            Assert.NotNull(await NewBehaviourManager().SetStudentDetentionAsync(new[] { PupilNamed("Ann").Id }, group, detention, ClassNamed("7A").Id, teacherId, day));
            Assert.True(await new SyncUp(NewAuthenticationManager()).UploadDataAsync());

            var detentions = new BookedDetentionsManager(NewAuthenticationManager());
            Assert.False(await detentions.GetIsSchoolAllowedMultipleDetentionsAsync());
            Assert.Equal(new[] { day }, await detentions.GetPupilsBookedDetentionDatesAsync(new[] { PupilNamed("Ann").Id, PupilNamed("Bo").Id }, group.Id));
            Assert.Empty(await detentions.GetPupilsBookedDetentionDatesAsync(new[] { PupilNamed("Bo").Id }, group.Id));
        }

        [Fact]
        public async Task UploadedRedIncidentReportIsListedAsCompletedAndUpdated()
        {
            var teacherId = await SignInAsync();
            Assert.True(await NewSyncManager().GetInitData());
            await LogAsync("Bullying", teacherId, ClassNamed("7A").Id, PupilNamed("Ann"));
            var upload = new SyncUp(NewAuthenticationManager());
            Assert.True(await upload.UploadCompletedIncidentReportsAsync());
            await upload.ClearCompleteIncidentReports();

            var verbs = NewAuthenticationManager();
            var reports = new IncidentReportingManager(new IncidentDetails(verbs, new UserRepositoryFactory(new Hasher())));
            var report = (await reports.GetCompletedIncidentReportsAsync(verbs)).Single();
            Assert.Equal("Ann Lee", report.Name);
            Assert.Equal("Bullying", report.Incident.Name);
            Assert.Equal("#CC1E1C", report.Incident.Colour);
            Assert.Equal("Alex Morgan", report.Teacher.Name);
            Assert.Equal(1, await new IncidentDetails(verbs, new UserRepositoryFactory(new Hasher())).GetOutstandingIncidentCount());

            var update = new UpdateIncidentReport { Id = report.Id, Comments = "{\"GeneralComment\":\"Spoke to parents\"}", LocationId = _server.Store.Data.Locations[0].Id };
            Assert.True(await reports.UpdateCompletedIncidentReportAsync(verbs, update));
            Assert.False(await reports.UpdateCompletedIncidentReportAsync(verbs, update));
            Assert.Empty(await reports.GetCompletedIncidentReportsAsync(verbs));
            Assert.Equal(0, await new IncidentDetails(verbs, new UserRepositoryFactory(new Hasher())).GetOutstandingIncidentCount());
        }

        [Fact]
        public async Task FreeRegistrationUsageLogReachesTheServer()
        {
            var credentials = new CredentialManager(new UserRepositoryFactory(new Hasher()));
            await credentials.CreateUserAsync("ann", "ann@school.example", "Hill School", Secure("apple"), new[] { "First pet?" }, new[] { "Rex" });

            Assert.True(await new UserLoggingManager(NewAuthenticationManager()).LogUserLoginFree("ann"));

            var entry = _server.Store.LoginLog.Single();
            Assert.Equal(new[] { "free", "ann", "ann@school.example", Environment.MachineName }, new[] { entry.Kind, entry.UserName, entry.Email, entry.MachineId });
        }

        [Fact]
        public async Task OverviewCountsTheUploadedEvents()
        {
            var teacherId = await SignInAsync();
            Assert.True(await NewSyncManager().GetInitData());
            await LogAsync("Working hard", teacherId, ClassNamed("7A").Id, PupilNamed("Ann"), PupilNamed("Bo"));
            await LogAsync("Talking", teacherId, ClassNamed("7A").Id, PupilNamed("Cara"));
            await LogAsync("Working hard", teacherId, ClassNamed("7 Maths").Id, PupilNamed("Ann"));
            Assert.True(await new SyncUp(NewAuthenticationManager()).UploadDataAsync());

            var overview = new HttpReportingManager(NewAuthenticationManager());
            DateTime from = DateTime.UtcNow.AddDays(-1), to = DateTime.UtcNow.AddDays(1);
            var classId = ClassNamed("7A").Id;
            var pie = (await overview.GetClassAsync(classId, 0, from, to)).Single().Reports.Single().PieItems;
            Assert.Equal(new[] { 2, 1, 0, 0 }, pie.OrderBy(p => p.Order).Select(p => p.Value));
            Assert.Equal("Talking", (await overview.GetClassAsync(classId, 1, from, to)).Single().Reports.Single().PieItems.Single().Title);
            Assert.Equal(2, (await overview.GetClassTotalScore(from, to, classId)).Total);
            Assert.Equal(2, (await overview.GetPupilTotalScore(from, to, PupilNamed("Ann").Id)).Total);
            Assert.Equal(3, (await overview.GetEventLogs("0", from, to, classId, Guid.Empty)).Count());
            Assert.Equal(4, (await overview.GetEventConsolidatedLogs("0", from, to, classId, Guid.Empty)).Count());
        }

        [Fact]
        public async Task WithTheServerStoppedCallsGiveNullOrFalseAndTheRefreshReportsNoConnection()
        {
            using (var server = new WebApiStandIn())
            {
                await SignInAsync();
                var users = new UserRepositoryFactory(new Hasher());
                var tokens = await users.GetRepository().GetUserTokensAsync();
                server.Stop();

                var verbs = NewAuthenticationManager();
                Assert.False(await verbs.HasLoginServiceConnctionAsync());
                Assert.False(await verbs.HasConnectionAsync());
                Assert.Null(await new TeacherManager(verbs).GetTeacherClassesAsync());
                Assert.False(await new TeacherManager(verbs).AssignClassToTeacherTemporaryAsync(Guid.NewGuid()));
                Assert.Null(await new IncidentReportingManager(new IncidentDetails(verbs, users)).GetCompletedIncidentReportsAsync(verbs));
                Assert.True((await new HttpRepositoryFactory().GetRepository().RefreshTokenAsync(tokens.RefreshToken)).NoConnection);

                await users.GetRepository().UpdateUserTokensAsync(tokens.AccessToken, tokens.RefreshToken, DateTime.UtcNow.AddMinutes(-1));
                await verbs.SetupAccessTokensAsync();
                Assert.Null(await new TeacherManager(verbs).GetTeacherYearsAsync());
                Assert.Equal(tokens.AccessToken, (await users.GetRepository().GetUserTokensAsync()).AccessToken);
            }
        }

        [Fact]
        public async Task WrongPasswordIsRefusedAndNoLocalUserIsMade()
        {
            Assert.False(await NewAuthenticationManager().AuthenticateAsync(TEACHER, Secure("wrong")));
            Assert.False(new CredentialManager(new UserRepositoryFactory(new Hasher())).DoUsersExist());
        }
    }
}
