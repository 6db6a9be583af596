/*
 * Reports user logins to the remote service. The free path sends an unauthenticated call built
 * from a local registration file, and the premium path sends a call that goes through the token
 * check.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NorleLor.Logic.Logging.Interfaces;
using NorleLor.Logic.RemoteSignin.Interfaces;

namespace NorleLor.Logic.Logging
{
    public class UserLoggingManager : IUserLoginLogging
    {
        IHttpVerbs _httpClient;

        public UserLoggingManager(
            IHttpVerbs httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Needs the registration file in the user's Personal folder to split into exactly two
        /// ';'-separated parts, the first of which is sent as the email. A missing file, or any
        /// other part count, returns false without posting. For example, a trailing ';' after two
        /// values gives three parts and is rejected.
        /// </summary>
        public async Task<bool> LogUserLoginFree(string userName)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ProjectConstants.Constants.FREE_REG_FILE_NAME);
            if(!File.Exists(path)) {
                return false;
            }

            var input = File.ReadAllText(path).Split(';');
            if(input.Length != 2) {
                return false;
            }

            var machineId = Environment.MachineName;
            var email = input[0];

            return await _httpClient.HttpPostNoAuthentication(new {
                UserName = userName,
                Email = email,
                MachineId = machineId,
            }, "/logging/free");
        }

        public async Task<bool> LogUserLoginPremium(string userName)
        {
            return await _httpClient.HttpPost(new {
                UserName = userName
            }, "/logging/premium");
        }
    }
}
