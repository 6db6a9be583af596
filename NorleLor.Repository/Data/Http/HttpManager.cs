/*
 * Sends JSON requests to the web API and turns every outcome into a plain value. CreateRequest
 * joins the relative url to a base address, taken from the NORLELOR_WEB_API_URL environment
 * variable or else Constants.WEB_API_BASE_URL, adds a bearer token when one is given, and
 * serialises any body as JSON. SendAsync returns the response body only for a success status, and
 * null otherwise, including after an exception. The bool methods test that body against null and
 * the generic ones deserialise it. The octet-stream and login-check calls send their own requests
 * with the same catch-and-return pattern.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ProjectConstants;

namespace NorleLor.Data.Http
{
    /// <summary>
    /// JSON client of the school's web API, never throws: a failure gives null, false or default
    /// </summary>
    public static class HttpManager
    {
        private const string WEB_API_URL_SETTING = "NORLELOR_WEB_API_URL";
        /// <summary>
        /// One client is shared by all calls and has no base address set, so every request carries
        /// its full URL.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        public static async Task<bool> DeleteAsync(string accessToken, string url)
        {
            // A successful answer with an empty body still counts as success, since the body is
            // then an empty string, not null.
            return await SendAsync(HttpMethod.Delete, accessToken, null, url) != null;
        }

        public static async Task<T> GetAsync<T>(string accessToken, string url)
        {
            return Deserialise<T>(await SendAsync(HttpMethod.Get, accessToken, null, url));
        }

        public static async Task<byte[]> GetOctetStreamAsync(string accessToken, string url)
        {
            try
            {
                using (var response = await _client.SendAsync(CreateRequest(HttpMethod.Get, accessToken, null, url)))
                {
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static async Task<bool> GetIsLoginServiceAvailableAsync()
        {
            try
            {
                // Asks for the OpenID discovery document under the login service's token endpoint;
                // this request bypasses CreateRequest, so it uses neither the web API base address
                // nor a token.
                using (var response = await _client.GetAsync(Join(Authentication.HttpAuthenticate.GetTokenEndpoint(), ".well-known/openid-configuration")))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<bool> PostAsync(string accessToken, object data, string url)
        {
            return await SendAsync(HttpMethod.Post, accessToken, data, url) != null;
        }

        public static async Task<T> PostAsync<T>(string accessToken, object data, string url)
        {
            return Deserialise<T>(await SendAsync(HttpMethod.Post, accessToken, data, url));
        }

        public static async Task<bool> PostAsync(object data, string url)
        {
            return await SendAsync(HttpMethod.Post, null, data, url) != null;
        }

        internal static string Join(string baseAddress, string path)
        {
            // Leaves exactly one slash at the seam whatever either side has: "api/" and "/pupils"
            // give "api/pupils", as do "api" and "pupils".
            return baseAddress.TrimEnd('/') + "/" + path.TrimStart('/');
        }

        private static HttpRequestMessage CreateRequest(HttpMethod method, string accessToken, object data, string url)
        {
            // Read on each request, so a change to the variable applies to the next call; an unset
            // or empty variable falls back to the built-in address.
            var baseAddress = Environment.GetEnvironmentVariable(WEB_API_URL_SETTING);
            var request = new HttpRequestMessage(method, Join(string.IsNullOrEmpty(baseAddress) ? Constants.WEB_API_BASE_URL : baseAddress, url));

            if (accessToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (data != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
            }

            return request;
        }

        /// <summary>
        /// Sends the request, returns the body of a successful answer or null
        /// </summary>
        private static async Task<string> SendAsync(HttpMethod method, string accessToken, object data, string url)
        {
            try
            {
                using (var response = await _client.SendAsync(CreateRequest(method, accessToken, data, url)))
                {
                    return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static T Deserialise<T>(string body)
        {
            try
            {
                // A null or empty body, as from a failed request, gives default(T) without
                // parsing; malformed JSON also gives default(T).
                return string.IsNullOrEmpty(body) ? default(T) : JsonConvert.DeserializeObject<T>(body);
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }
}
