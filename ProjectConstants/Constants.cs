/*
 * Holds shared service addresses, local file names, a settings key and a version string, and
 * builds three page URLs from the base addresses.
 */
using System.Runtime;

namespace ProjectConstants
{
    public static class Constants
    {
        public const string TOKEN_ENDPOINT = "https://identity-server.example/";
        public const string BASE_URL = "https://web-portal.example";
        public const string WEB_API_BASE_URL = "https://web-api.example";
        public const string LAST_SYNC_SETTING = "lastdatesyncsetting";
        public const string FREE_REG_FILE_NAME = "registrationdetails.txt";
        public const string LOG_FILE_NAME = "logs.txt";
        public const string APP_VERSION = "6-0-14";

        /// <summary>
        /// BASE_URL has no trailing slash, so paths appended to it start with "/".
        /// </summary>
        public static readonly string CHANGE_PASSWORD_URL = BASE_URL + "/account/changepassword";
        public static readonly string MY_CLASSES_URL = BASE_URL + "/users/teacherprofile";
        /// <summary>
        /// TOKEN_ENDPOINT already ends with "/", so this path has no leading slash.
        /// </summary>
        public static readonly string FORGOT_PASSWORD_URL = TOKEN_ENDPOINT + "account/ForgotPassword";
    }
}
