/*
 * Turns a failed HTTP response into an HttpException carrying its status code, reason phrase and
 * body text; on success the body is either deserialized from JSON or copied into the caller's
 * stream.
 */
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace NebulaCommunication
{
    using System.Web;

    public static class HttpResponseMessageExtensions
    {
        public static async Task<T> DeserializeResponse<T>(this HttpResponseMessage response)
        {
            await EnsureSuccessStatusCodeAndReadBody(response);
            var json = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<T>(json);
        }

        public static async Task CopyToStream(
            this HttpResponseMessage response, Stream stream)
        {
            await EnsureSuccessStatusCodeAndReadBody(response);
            await response.Content.CopyToAsync(stream);
        }

        public static async Task EnsureSuccessStatusCodeAndReadBody(this HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var responseMessage = string.Empty;

                if (response.Content != null)
                {
                    try
                    {
                        responseMessage = await response.Content.ReadAsStringAsync();
                    }
                    catch
                    {
                        // If the body cannot be read, the content is disposed and the exception
                        // below still reports an empty body.
                        response.Content.Dispose();
                    }
                }

                // For a 404 with reason Not Found and body x, the message reads HTTP Request
                // failed. Http Code: 404 Reason:Not Found, followed by Body Response: x on a new
                // tabbed line.
                throw new HttpException((int)response.StatusCode,
                    string.Format("HTTP Request failed. Http Code: {0} Reason:{1}\r\n\tBody Response: {2}",
                        (int)response.StatusCode, response.ReasonPhrase, responseMessage));
            }
        }
    }
}
