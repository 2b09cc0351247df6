/*
 * Each public verb funnels into Send, which joins the base url unless SkipBaseUrl is set, lets a
 * subclass add headers, serializes the body, blocks for the response and returns its text only on
 * a 2xx status. Get and the generic Post hand that text to Deserialize, which gives default for an
 * empty body or bad JSON, while the bool verbs only test it for null. Every call logs its method
 * and url, any request body, and then either the failure or the status. The HttpClient is disposed
 * with this instance only when the constructor created it.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo.Http.BaseHttpClient
{
    /// <summary>
    /// Synchronous JSON client over HttpClient. Failures are logged and come back as null/false
    /// with the status code (default when no response arrived), never as exceptions.
    /// </summary>
    public class BaseHttpClient : IDisposable
    {
        private readonly PluginLogger _logger;
        private readonly string _baseUrl;
        /// <summary>
        /// Decides whether a successful response body is left out of the log. Get can override it
        /// per call, the other verbs always use it, and error logs always include the body.
        /// </summary>
        private readonly bool _skipLogResponseData;
        /// <summary>
        /// May be null, and then Json.NET uses its default settings for both request bodies and
        /// responses.
        /// </summary>
        private readonly JsonSerializerSettings _jsonSerializerSettings;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// True only when the constructor made the HttpClient itself; a client passed in stays the
        /// caller's and is not disposed here.
        /// </summary>
        private readonly bool _ownsHttpClient;

        /// <summary>
        /// The url given to a call is absolute and used as is, without the base url.
        /// </summary>
        public bool SkipBaseUrl { get; set; }

        public BaseHttpClient(string name, string baseUrl, bool skipLogResponseData = false, JsonSerializerSettings jsonSerializerSettings = null, HttpClient httpClient = null)
        {
            _logger = new PluginLogger(name);
            _baseUrl = baseUrl;
            _skipLogResponseData = skipLogResponseData;
            _jsonSerializerSettings = jsonSerializerSettings;
            _ownsHttpClient = httpClient == null;
            _httpClient = httpClient ?? new HttpClient();
        }

        /// <summary>
        /// Called for every request before it is logged and sent, so a subclass can add auth or
        /// other headers; the base adds nothing.
        /// </summary>
        protected virtual void AddDefaultHeadersToRequest(HttpRequestMessage request)
        {
        }

        public T Get<T>(string url, out HttpStatusCode statusCode, bool? skipLogResponseData = null, string query = null)
        {
            // The query is appended unencoded, so the caller must encode it and the url must not
            // already hold a '?'; url "items" with query "id=5" becomes "items?id=5".
            if (!string.IsNullOrEmpty(query))
                url += "?" + query;

            return Deserialize<T>(Send(HttpMethod.Get, url, null, out statusCode, skipLogResponseData ?? _skipLogResponseData));
        }

        public bool Post(string url, object body)
        {
            // Drops the status code; true means a 2xx response arrived.
            return Post(url, out _, body);
        }

        public bool Post(string url, out HttpStatusCode statusCode, object body)
        {
            // True on any 2xx response even with an empty body, because Send then returns ""
            // rather than null.
            return Send(HttpMethod.Post, url, body, out statusCode, _skipLogResponseData) != null;
        }

        public T Post<T>(string url, out HttpStatusCode statusCode, object body)
        {
            return Deserialize<T>(Send(HttpMethod.Post, url, body, out statusCode, _skipLogResponseData));
        }

        public bool Put(string url, out string response, object body)
        {
            // On success response holds the body, which may be ""; on failure or exception it is
            // null. The status code is dropped.
            response = Send(HttpMethod.Put, url, body, out _, _skipLogResponseData);
            return response != null;
        }

        /// <summary>
        /// Returns the response body on a 2xx status, else null.
        /// </summary>
        private string Send(HttpMethod method, string url, object body, out HttpStatusCode statusCode, bool skipLogResponseData)
        {
            // Set first so the out value is defined even when sending throws; on a network error
            // it stays default, which is 0.
            statusCode = default;
            try
            {
                // With SkipBaseUrl set, the url passed in must already be absolute.
                if (!SkipBaseUrl)
                    url = UrlHelper.CombineUrl(_baseUrl, url);

                using (var request = new HttpRequestMessage(method, url))
                {
                    AddDefaultHeadersToRequest(request);
                    _logger.Info($"{method} to URL: {url}");

                    if (body != null)
                    {
                        var json = JsonConvert.SerializeObject(body, _jsonSerializerSettings);
                        _logger.Info("Request: " + json);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }

                    // Blocks the calling thread until the response arrives. Both response and
                    // request are disposed once the body has been read.
                    using (var response = _httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        statusCode = response.StatusCode;
                        // A missing content gives "", which Deserialize later turns into default.
                        var responseStr = response.Content?.ReadAsStringAsync().GetAwaiter().GetResult() ?? "";

                        if (!response.IsSuccessStatusCode)
                        {
                            // A non-2xx status is logged with its body and returned as null, but
                            // the caller still gets the status code.
                            _logger.Error($"{method} to URL: {url} failed with status code {(int)statusCode} ({statusCode}). Response: {responseStr}");
                            return null;
                        }

                        _logger.Info($"Response: {(int)statusCode}" + (skipLogResponseData ? "" : " " + responseStr));
                        return responseStr;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a timeout or a bad url, is logged and becomes null.
                // statusCode keeps whatever was set before it, which is default if no response was
                // read.
                _logger.Error($"Error on {method} to URL: {url}", ex);
                return null;
            }
        }

        private T Deserialize<T>(string responseStr)
        {
            // A null or empty body gives default(T): null for reference types and zero for value
            // types.
            if (string.IsNullOrEmpty(responseStr))
                return default;

            try
            {
                // Reads with the same settings that serialized the request, so options such as
                // null handling apply both ways.
                return JsonConvert.DeserializeObject<T>(responseStr, _jsonSerializerSettings);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on deserialize response to {typeof(T).Name}", ex);
                return default;
            }
        }

        public void Dispose()
        {
            // Only a client this instance created is disposed, so a shared client passed in stays
            // usable.
            if (_ownsHttpClient)
                _httpClient.Dispose();
        }
    }
}
