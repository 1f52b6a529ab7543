using System.Net;
using Newtonsoft.Json;

namespace Versus.Misc
{
    /// <summary>
    /// A finished request: the status and the body. A request that never got an answer has
    /// status 0 and the error as its reason.
    /// </summary>
    public class WebResponse
    {
        public HttpStatusCode StatusCode { get; }
        public string ReasonPhrase { get; }
        public string Content { get; }

        public bool IsSuccessStatusCode => (int)StatusCode >= 200 && (int)StatusCode <= 299;

        public WebResponse(HttpStatusCode statusCode, string reasonPhrase, string content)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
            Content = content;
        }

        public T ContentToJson<T>() => string.IsNullOrWhiteSpace(Content) ? default : JsonConvert.DeserializeObject<T>(Content);
    }
}
