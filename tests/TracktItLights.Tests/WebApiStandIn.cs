using System;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Ninject;
using NorleLor.Logic.Functions.Interfaces;
using NorleLor.Logic.Logging.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;
using NorleLor.WebApi.StandIn;

namespace TracktItLights.Tests
{
    /// <summary>
    /// Starts the web API and sign-in stand-in (stubs/WebApi) in this process on a free port of 127.0.0.1 with a fresh
    /// copy of its school (stubs/WebApi/school.json), and points the program at it (NORLELOR_WEB_API_URL,
    /// NORLELOR_TOKEN_ENDPOINT) until it is disposed. Use it as <c>IClassFixture&lt;WebApiStandIn&gt;</c> on a
    /// <see cref="TestFolder"/> test class, then <see cref="SignInAsync"/> with the test's kernel in each test; <see cref="Stop"/> takes the
    /// server away, <see cref="SchoolStore.Reset"/> on <see cref="Store"/> gives the school back as loaded.
    /// </summary>
    public sealed class WebApiStandIn : IDisposable
    {
        public const string TEACHER = "alex.morgan@hillstreet.example";
        public const string EXPIRED_TEACHER = "jo.reid@hillstreet.example";
        public const string PASSWORD = "Lights-2024";
        private const string WEB_API_URL_SETTING = "NORLELOR_WEB_API_URL";
        private const string TOKEN_ENDPOINT_SETTING = "NORLELOR_TOKEN_ENDPOINT";

        private readonly WebApplication _app;
        /// <summary>
        /// Read when the fields are initialised, before the constructor overwrites them, so Dispose
        /// can put them back. A null puts back an absent variable.
        /// </summary>
        private readonly string _previousWebApiUrl = Environment.GetEnvironmentVariable(WEB_API_URL_SETTING);
        private readonly string _previousTokenEndpoint = Environment.GetEnvironmentVariable(TOKEN_ENDPOINT_SETTING);
        private bool _stopped;

        public WebApiStandIn()
        {
            Store = new SchoolStore();
            // Port 0 lets the system pick a free port; the real address is only known from Urls
            // after start.
            _app = Program.CreateApp(new[] { "--urls", "http://127.0.0.1:0" }, Store);
            // Blocks because a fixture is built in a synchronous constructor.
            _app.StartAsync().GetAwaiter().GetResult();
            Address = _app.Urls.Single();
            Environment.SetEnvironmentVariable(WEB_API_URL_SETTING, Address);
            // The token endpoint is the same server with a trailing slash.
            Environment.SetEnvironmentVariable(TOKEN_ENDPOINT_SETTING, Address + "/");
        }

        /// <summary>
        /// The stand-in's school and what it has received (uploads, usage log)
        /// </summary>
        public SchoolStore Store { get; }

        public string Address { get; }

        /// <summary>
        /// Signs in to the school edition the way the login screen does (probe, /status, AuthenticateAsync, the local
        /// login for the teacher id, SetupAccessTokensAsync, the usage log) with the logic classes of the test's kernel, and marks the
        /// program as the school edition as the upgrade does (SetApplicationAsPro). Returns the teacher id, empty when the
        /// sign-in is refused.
        /// </summary>
        public static async Task<string> SignInAsync(IKernel kernel)
        {
            var authenticate = kernel.Get<IAuthenticate>();
            // The IAuthenticate from the kernel is assumed to also be IHttpVerbs; the cast throws
            // otherwise. Each step runs only if the one before succeeded.
            if (!await ((IHttpVerbs)authenticate).HasLoginServiceConnctionAsync() || !await ((IHttpVerbs)authenticate).HasConnectionAsync() ||
                !await authenticate.AuthenticateAsync(TEACHER, TestFolder.Secure(PASSWORD)))
            {
                return string.Empty;
            }

            var teacherId = await kernel.Get<ILoginUser>().LoginUserAsync(TEACHER, TestFolder.Secure(PASSWORD), false);
            if (string.IsNullOrEmpty(teacherId))
            {
                return string.Empty;
            }

            // Access tokens are set up only after the local login has returned a teacher id.
            await authenticate.SetupAccessTokensAsync();
            await kernel.Get<IUserLoginLogging>().LogUserLoginPremium(TEACHER);
            authenticate.SetApplicationAsPro();
            return teacherId;
        }

        /// <summary>
        /// Takes the server away, as a lost connection does
        /// </summary>
        public void Stop()
        {
            // Stop can be called from a test and again from Dispose; the server is stopped and
            // disposed only once and cannot be started again.
            if (!_stopped)
            {
                _stopped = true;
                _app.StopAsync().GetAwaiter().GetResult();
                // DisposeAsync returns a ValueTask, which is turned into a Task to wait on it.
                _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
        }

        public void Dispose()
        {
            Stop();
            Environment.SetEnvironmentVariable(WEB_API_URL_SETTING, _previousWebApiUrl);
            Environment.SetEnvironmentVariable(TOKEN_ENDPOINT_SETTING, _previousTokenEndpoint);
        }
    }
}
