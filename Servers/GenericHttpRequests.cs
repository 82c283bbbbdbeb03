/*
 * Sends a single GET or POST with an optional bearer token and wraps the outcome in a
 * GenericResponse. Both methods create and dispose their own HttpClient for each call. They return
 * the status code and the response content object. On failure they also build a summary message
 * from the status, the reason and the body. Network exceptions are not caught and reach the
 * caller.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Servers {
    /// <summary>
    /// Message is an empty string on success and a formatted summary otherwise; read the body from
    /// Content.
    /// </summary>
    public class GenericResponse    {
        public HttpContent Content { get; set; }
        public System.Net.HttpStatusCode StatusCode { get; set; }
        public string Message { get; set; }
    }
    public class GenericHttpRequests    {
        public async static Task<GenericResponse> GetURIAsync(Uri uri, string token = null) {
            string msg = string.Empty;
            string response = string.Empty;
            HttpResponseMessage result;
            using (var client = new HttpClient()) {
                // A null or empty token means the request carries no Authorization header.
                if (!string.IsNullOrEmpty(token)) {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                // GetAsync buffers the body by default, so Content stays readable after the client
                // is disposed.
                result = await client.GetAsync(uri);
                if (result.IsSuccessStatusCode) {
                    response = await result.Content.ReadAsStringAsync();
                } else {
                    // For example, a 404 with reason "Not Found" and body "x" gives
                    // "statuscode=404 reason=Not Found(x)"; .Result blocks until the body is read.
                    msg = string.Format("statuscode={0} reason={1}({2})", (int)result.StatusCode, result.ReasonPhrase, result.Content.ReadAsStringAsync().Result);
                }
            }
            return new GenericResponse { Content = result.Content, StatusCode = result.StatusCode, Message = msg };
        }
        public async static Task<GenericResponse> PostURIAsync(Uri uri, HttpContent content, string token = null) {
            string msg = string.Empty;
            string response = string.Empty;
            HttpResponseMessage result;
            using (var client = new HttpClient()) {
                if (!string.IsNullOrEmpty(token)) {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                // As with GET, HttpRequestException or TaskCanceledException from the send are not
                // caught here.
                result = await client.PostAsync(uri, content);
                if (result.IsSuccessStatusCode) {
                    response = await result.Content.ReadAsStringAsync();
                } else {
                    // Uses the same summary format as GetURIAsync, so callers can handle failures
                    // from both methods the same way.
                    msg = string.Format("statuscode={0} reason={1}({2})", (int)result.StatusCode, result.ReasonPhrase, result.Content.ReadAsStringAsync().Result);
                }
            }
            return new GenericResponse { Content = result.Content, StatusCode = result.StatusCode, Message = msg };
        }
    }
}
