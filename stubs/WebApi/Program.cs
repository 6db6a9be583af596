// Stand-in for the two servers the school edition talks to and that cannot be had here: the identity (token)
// server (connect/token with the password and refresh grants, the availability probe) and the school's web API
// (every path the program's HttpManager callers build, and the overview reports of HttpReportingManager).
// One app serves both, on 127.0.0.1:
//     dotnet run --project stubs/WebApi -- --urls http://127.0.0.1:5080
// and the program is pointed at it with NORLELOR_WEB_API_URL=http://127.0.0.1:5080 and
// NORLELOR_TOKEN_ENDPOINT=http://127.0.0.1:5080/. Its school is read from school.json beside it (SchoolStore).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorleLor.Models.IncidentReporting;
using NorleLor.Models.StandardModels;
using NorleLor.Models.User;
using NorleLor.Models.WebModels;

namespace NorleLor.WebApi.StandIn
{
    public class Program
    {
        private const string CLIENT_ID = "norlelor.desktop";
        private const string USER = "user";

        public static void Main(string[] args)
        {
            CreateApp(args, new SchoolStore()).Run();
        }

        /// <summary>
        /// Builds the stand-in on the store (not started); tests start it in-process with --urls http://127.0.0.1:0
        /// </summary>
        public static WebApplication CreateApp(string[] args, SchoolStore store)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
            var app = builder.Build();

            #region Identity server

            // Gives only issuer and token_endpoint, whereas an OpenID Connect discovery document
            // also lists fields such as jwks_uri and the supported response types.
            app.MapGet("/.well-known/openid-configuration", (HttpRequest request) =>
                new { issuer = $"{request.Scheme}://{request.Host}/", token_endpoint = $"{request.Scheme}://{request.Host}/connect/token" });

            app.MapPost("/connect/token", (HttpRequest request) =>
            {
                var form = request.HasFormContentType ? request.Form : null;
                if (form == null || form["client_id"] != CLIENT_ID)
                {
                    return Results.BadRequest(new { error = "invalid_client" });
                }

                // Any grant type other than password or refresh_token ends in invalid_grant here,
                // whereas an OAuth 2.0 token endpoint answers unsupported_grant_type.
                var tokens = form["grant_type"] == "password" ? store.SignIn(form["username"], form["password"])
                    : form["grant_type"] == "refresh_token" ? store.Refresh(form["refresh_token"])
                    : null;

                return tokens == null ? Results.BadRequest(new { error = "invalid_grant" }) : Results.Ok(tokens);
            });

            #endregion

            #region Web API without a token

            app.MapGet("/status", () => new ApiStatus { Status = true });

            app.MapPost("/logging/free", (LogBody body) =>
            {
                store.Log("free", body.UserName, body.Email, body.MachineId);
                return true;
            });

            #endregion

            // Every other path needs a valid access token, and all but the teacher id an active teacher
            var signedIn = app.MapGroup(string.Empty).AddEndpointFilter(async (context, next) =>
            {
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                var user = header.StartsWith("Bearer ") ? store.GetUser(header.Substring(7)) : null;
                if (user == null)
                {
                    // Answers a bare 401, whereas a bearer-token resource server sends a
                    // WWW-Authenticate: Bearer header with it.
                    return Results.Unauthorized();
                }

                context.HttpContext.Items[USER] = user;
                return await next(context);
            });

            signedIn.MapGet("/user/getteacherid/{version}", (HttpContext context, string version) => store.GetTeacherDetails(User(context)));

            var api = signedIn.MapGroup(string.Empty).AddEndpointFilter(async (context, next) =>
                User(context.HttpContext).IsActiveTeacher ? await next(context) : Results.StatusCode(StatusCodes.Status403Forbidden));

            #region Classes, years and pupils

            api.MapGet("/class/classes", (HttpContext context) => store.GetTeacherClasses(Teacher(context)));
            api.MapGet("/class/all", () => store.GetAllClasses());
            api.MapGet("/class/classpupils", (HttpContext context) => store.GetTeacherClassPupils(Teacher(context)));
            api.MapGet("/class/pupils", (HttpContext context) => store.GetTeacherPupils(Teacher(context)));
            api.MapGet("/class/pupils/{classId:guid}", (Guid classId) => store.GetClassPupils(classId));
            api.MapGet("/class/pupils/search/{search}", (string search) => store.SearchPupils(search));
            api.MapGet("/app/year/all", () => store.Read(d => d.Years.ToList()));
            api.MapGet("/app/year/pupils/{yearId:guid}", (Guid yearId) => store.GetYearPupils(yearId));

            api.MapPost("/class/temp/pupil/assign", (ClassPupilBody body) => Done(store.AssignPupilTemporarily(body.ClassId, body.PupilId)));
            api.MapPost("/class/temp/class/assign", (HttpContext context, ClassPupilBody body) => Done(store.AssignClassTemporarily(Teacher(context), body.ClassId)));
            api.MapDelete("/class/temp/class/assign/{classId:guid}", (HttpContext context, Guid classId) => Done(store.RemoveTemporaryClass(Teacher(context), classId)));
            api.MapDelete("/class/temp/pupil/assign/{classId:guid}/{pupilId:guid}", (Guid classId, Guid pupilId) => Done(store.RemoveTemporaryPupil(classId, pupilId)));
            api.MapPost("/class/newtempclass", (HttpContext context, NewClassBody body) =>
                Done(store.CreateTemporaryClass(Teacher(context), body.ClassName, body.YearId, body.PupilIds)));

            #endregion

            #region Settings, icons and detentions

            api.MapGet("/settings/behaviours", () => store.Read(d => d.Behaviours.ToList()));
            api.MapGet("/settings/detentionbehaviours", () => store.Read(d => d.Behaviours.Where(b => b.IsDetention).ToList()));
            api.MapGet("/settings/detentiongroups", () => store.Read(d => d.DetentionGroups.ToList()));
            api.MapGet("/settings/behaviourcategories", () => store.Read(d => d.BehaviourCategories.ToList()));
            api.MapGet("/settings/locations", () => store.Read(d => d.Locations.ToList()));
            api.MapGet("/settings/triggers", () => store.Read(d => d.Triggers.ToList()));
            api.MapGet("/settings/motives", () => store.Read(d => d.Motives.ToList()));
            api.MapGet("/settings/actions", () => store.Read(d => d.Actions.ToList()));
            api.MapGet("/settings/physicaldropdowns", () => store.Read(d => d.PhysicalRestraintDropdownItems.ToList()));
            api.MapGet("/settings/stepdownmode", () => store.Read(d => d.School.IsDisableBehaviourStepDown));
            api.MapGet("/settings/getisconsolidateallpupilevents", () => store.Read(d => d.School.IsConsolidateAllPupilEvents));
            api.MapGet("/settings/isschoolallowedmultipledetetion", () => store.Read(d => d.School.IsAllowedMultipleDetentions));
            api.MapPost("/settings/existingpupildetentions/{detentionGroupId:guid}", (Guid detentionGroupId, List<Guid> pupilIds) =>
                store.GetBookedDetentionDates(detentionGroupId, pupilIds));

            api.MapGet("/icons", () => store.GetIconNames());
            api.MapGet("/icons/downloadicon/{name}", (string name) =>
            {
                var bytes = store.GetIcon(name);
                return bytes == null ? Results.NotFound() : Results.Bytes(bytes, "application/octet-stream");
            });

            #endregion

            #region Events, uploads and sync time

            api.MapGet("/event/events/{since}", (HttpContext context, string since) =>
                ParseTime(since, out var time) ? Results.Ok(store.GetEvents(Teacher(context), time)) : Results.BadRequest());
            api.MapGet("/event/appliedbehaviours/{since}", (HttpContext context, string since) =>
                ParseTime(since, out var time) ? Results.Ok(store.GetAppliedBehaviours(Teacher(context), time)) : Results.BadRequest());
            api.MapGet("/event/applieddetentions", (HttpContext context) => store.GetAppliedDetentions(Teacher(context)));
            api.MapGet("/applicationio/getapplicationdata", (HttpContext context) => store.GetApplicationData(Teacher(context)));
            api.MapGet("/applicationio/getteacherlastsyncdate", (HttpContext context) => store.GetLastSyncTime(Teacher(context)));

            api.MapPost("/applicationio/postapplicationdata", (HttpContext context, UploadModel body) =>
            {
                store.UploadApplicationData(Teacher(context), body);
                return true;
            });
            api.MapPost("/upload/events", (List<Event> body) =>
            {
                store.Upload(body, null, null);
                return true;
            });
            api.MapPost("/upload/appliedbehaviours", (List<AppliedBehaviour> body) =>
            {
                store.Upload(null, body, null);
                return true;
            });
            api.MapPost("/upload/applieddetentions", (List<AppliedDetention> body) =>
            {
                store.Upload(null, null, body);
                return true;
            });
            api.MapPost("/upload/pupils/currentbehaviours", (List<Student> body) =>
            {
                store.UploadCurrentBehaviours(body);
                return true;
            });

            #endregion

            #region Incident reports and usage log

            api.MapPost("/upload/incidentreports", (List<IncidentReport> body) =>
            {
                store.UploadIncidentReports(body);
                return true;
            });
            api.MapGet("/app/incidents/completed", (HttpContext context) => store.GetCompletedIncidentReports(Teacher(context)));
            api.MapPost("/app/incidents/update", (HttpContext context, UpdateIncidentReport body) => Done(store.UpdateIncidentReport(Teacher(context), body)));
            api.MapGet("/status/reportcount", (HttpContext context) => store.GetCompletedIncidentReports(Teacher(context)).Count());

            api.MapPost("/logging/premium", (LogBody body) =>
            {
                store.Log("premium", body.UserName, null, null);
                return true;
            });

            #endregion

            #region Overview reports (HttpReportingManager)

            // section: 0 = all categories, 1, 2, 3 = the negative category of that Order, 4 = the positive category
            // (SchoolStore.POSITIVE_SECTION); the event logs take the same number as text. Dates are yyyy-MM-dd, whole
            // days from 'from' to 'to'. An empty pupil or class id means all pupils of the class, or all classes.
            api.MapGet("/reports/class/meta/{classId:guid}", (Guid classId) => Found(store.GetClassMeta(classId)));
            api.MapGet("/reports/class/{classId:guid}/{section:int}/{from:datetime}/{to:datetime}", (Guid classId, int section, DateTime from, DateTime to) =>
                Found(store.GetClassOverview(classId, section, from, to, false)));
            api.MapGet("/reports/class/consolidated/{classId:guid}/{section:int}/{from:datetime}/{to:datetime}", (Guid classId, int section, DateTime from, DateTime to) =>
                Found(store.GetClassOverview(classId, section, from, to, true)));
            api.MapGet("/reports/pupil/{pupilId:guid}/{section:int}/{classId:guid}/{from:datetime}/{to:datetime}", (Guid pupilId, int section, Guid classId, DateTime from, DateTime to) =>
                Found(store.GetPupilOverview(pupilId, section, classId, from, to)));
            api.MapGet("/reports/eventlogs/{section:int}/{from:datetime}/{to:datetime}/{classId:guid}/{pupilId:guid}", (int section, DateTime from, DateTime to, Guid classId, Guid pupilId) =>
                store.GetEventLogs(section, from, to, classId, pupilId, false));
            api.MapGet("/reports/eventlogs/consolidated/{section:int}/{from:datetime}/{to:datetime}/{classId:guid}/{pupilId:guid}", (int section, DateTime from, DateTime to, Guid classId, Guid pupilId) =>
                store.GetEventLogs(section, from, to, classId, pupilId, true));
            api.MapGet("/reports/topscorer/{classId:guid}/{from:datetime}/{to:datetime}", (Guid classId, DateTime from, DateTime to) =>
                store.GetScore(from, to, classId, Guid.Empty, true));
            api.MapGet("/reports/classtotal/{classId:guid}/{from:datetime}/{to:datetime}", (Guid classId, DateTime from, DateTime to) =>
                store.GetScore(from, to, classId, Guid.Empty, false));
            api.MapGet("/reports/toppupilscore/{pupilId:guid}/{classId:guid}/{from:datetime}/{to:datetime}", (Guid pupilId, Guid classId, DateTime from, DateTime to) =>
                store.GetScore(from, to, classId, pupilId, false));
            api.MapGet("/reports/pupiltotal/{pupilId:guid}/{from:datetime}/{to:datetime}", (Guid pupilId, DateTime from, DateTime to) =>
                store.GetScore(from, to, Guid.Empty, pupilId, false));
            api.MapGet("/reports/school/{classId:guid}", (Guid classId) => store.Read(d => new { d.School.Name }));

            #endregion

            return app;
        }

        private static SchoolUser User(HttpContext context)
        {
            return (SchoolUser)context.Items[USER];
        }

        private static Guid Teacher(HttpContext context)
        {
            return User(context).TeacherId;
        }

        /// <summary>
        /// 200 with true when done, 404 otherwise (the client reads any 2xx as done)
        /// </summary>
        private static IResult Done(bool done)
        {
            return done ? Results.Ok(true) : Results.NotFound();
        }

        private static IResult Found(object value)
        {
            return value == null ? Results.NotFound() : Results.Ok(value);
        }

        private static bool ParseTime(string text, out DateTime time)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out time);
        }

        public record LogBody(string UserName, string Email, string MachineId);

        public record ClassPupilBody(Guid ClassId, Guid PupilId);

        public record NewClassBody(string ClassName, Guid YearId, List<Guid> PupilIds);
    }
}
