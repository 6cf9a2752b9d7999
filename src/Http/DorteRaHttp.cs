using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DorteRa.Revit.Http
{
    /// <summary>
    /// Outcome of one request: Ok for a 2xx status, and the body as text and as bytes whatever the
    /// status.
    /// </summary>
    public class HttpResult
    {
        public bool Ok { get; set; }
        public int StatusCode { get; set; }
        public string Body { get; set; } = "";
        public byte[] Bytes { get; set; } = new byte[0];
    }

    /// <summary>
    /// The add-in's one HTTP client. A "Content-Type" entry in the headers goes on the request
    /// content; every other entry goes on the request itself. Network failures throw.
    /// </summary>
    public static class DorteRaHttp
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };

        public static Task<HttpResult> GetAsync(string url, Dictionary<string, string> headers = null)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Get, url), headers);
        }

        public static Task<HttpResult> PostAsync(string url, string body, Dictionary<string, string> headers)
        {
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body ?? "") }, headers);
        }

        /// <summary>
        /// Uploads one file as multipart/form-data under the given field name, with any text fields
        /// beside it.
        /// </summary>
        public static Task<HttpResult> PostMultipartAsync(string url, string filePath, string fieldName,
            Dictionary<string, string> headers, Dictionary<string, string> fields = null)
        {
            var file = new ByteArrayContent(File.ReadAllBytes(filePath));
            file.Headers.ContentType = new MediaTypeHeaderValue(
                Path.GetExtension(filePath).ToLowerInvariant() == ".png" ? "image/png" : "application/octet-stream");
            var form = new MultipartFormDataContent { { file, fieldName, Path.GetFileName(filePath) } };
            foreach (var f in fields ?? new Dictionary<string, string>()) form.Add(new StringContent(f.Value ?? ""), f.Key);
            return SendAsync(new HttpRequestMessage(HttpMethod.Post, url) { Content = form }, headers);
        }

        private static async Task<HttpResult> SendAsync(HttpRequestMessage req, Dictionary<string, string> headers)
        {
            using (req)
            {
                foreach (var h in headers ?? new Dictionary<string, string>())
                {
                    if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        if (req.Content != null) req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(h.Value);
                    }
                    else
                    {
                        req.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                using (var resp = await Client.SendAsync(req).ConfigureAwait(false))
                {
                    return new HttpResult
                    {
                        Ok = resp.IsSuccessStatusCode,
                        StatusCode = (int)resp.StatusCode,
                        Body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false),
                        Bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false),
                    };
                }
            }
        }
    }
}
