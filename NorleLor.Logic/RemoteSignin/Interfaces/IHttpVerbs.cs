using System.Threading.Tasks;

namespace NorleLor.Logic.RemoteSignin.Interfaces
{
    public interface IHttpVerbs
    {

        Task<T> HttpGet<T>(string url);

        Task<byte[]> HttpGetFile(string url);


        Task<bool> HttpPut(object data, string url);


        Task<bool> HttpPost(object data, string url);

        Task<T> HttpPost<T>(object data, string url);

        /// <summary>
        /// POST is the only verb with a variant that skips authentication.
        /// </summary>
        Task<bool> HttpPostNoAuthentication(object data, string url);


        Task<bool> HttpDelete(string url);


        Task<bool> HasConnectionAsync();

        /// <summary>
        /// A check separate from HasConnectionAsync, aimed at the login service.
        /// </summary>
        Task<bool> HasLoginServiceConnctionAsync();

        // These are indicators for the above PUT and POST methods to say that there is no internet connection or the service may be down
        bool NoConnection { get; }
        bool IsError { get; }


    }
}
