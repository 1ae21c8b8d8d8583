/*
 * Abstracts an HTTP sender with a general send that takes a completion option, plus a separate
 * upload send.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace DRAVEVIA.CIU.Channels
{
    public interface IWebDavHttpClient
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, HttpCompletionOption completionOption);
        Task<HttpResponseMessage> SendUploadAsync(HttpRequestMessage request);
    }
}
