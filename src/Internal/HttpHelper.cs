/*
 * Sends one HTTP POST with a string body and returns status, headers and body text instead of
 * throwing. PostAsync repeats PostExAsync up to RetryCount attempts, and each attempt builds a
 * fresh HttpClient, applies the caller's headers and Basic or Bearer authorization, then reads the
 * response. Failures, timeouts included, come back in HttpOutput.ErrorMessage and StatusCode, with
 * 408 used to mark a timeout. The static constructor forces TLS 1.2 on the process-wide
 * ServicePointManager the first time the class is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace ALVOVIA.FreedomPay.Internal
{
    internal class HttpHelper
    {
        internal const string JSON_CONTENT_TYPE = "application/json";
        internal const string XML_CONTENT_TYPE = "text/xml";


        /// <summary>
        /// This setting is global, so it also sets the protocol for every other connection made
        /// through ServicePointManager in the process.
        /// </summary>
        static HttpHelper()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }
        public static async Task<HttpOutput> PostAsync(HttpInput input)
        {
            HttpOutput output = new HttpOutput();
            try
            {
                var retryCount = input.RetryCount;
                if (retryCount < 1) retryCount = 1;
                string err = "";
                // RetryCount is the total number of attempts, not extra retries. The default of 1
                // never resends a payment that the server may already have processed.
                while (retryCount > 0)
                {
                    output = await PostExAsync(input);
                    // A failed attempt is retried unless its status is 408, so a timeout or a
                    // server 408 ends the loop at once, and any success ends it too. Example:
                    // RetryCount 3 with three 500 replies makes three attempts, counting down 3,
                    // 2, 1, and err gains three entries.
                    if (!output.IsApiStatus && output.StatusCode != 408)
                    {
                        err += $"RetryCount : {retryCount}. Message: {output.ErrorMessage}";
                        retryCount--;
                    }
                    else retryCount = 0;
                }
                if (output != null)
                {
                    // err is appended even when the last attempt succeeded, so a success after one
                    // failure still carries the earlier message.
                    output.ErrorMessage = output.ErrorMessage ?? "";
                    output.ErrorMessage += err;
                }

            }
            catch (Exception exc)
            {
                // Only a fault outside PostExAsync lands here, since PostExAsync catches its own
                // exceptions.
                output.ErrorMessage = exc.ToString();
            }
            return output;
        }
        private static async Task<HttpOutput> PostExAsync(HttpInput input)
        {
            HttpOutput output = new HttpOutput();

            try
            {


                var contentType = input.ContentType;
                // A blank ContentType is sent as application/json; StringContent encodes the body
                // as UTF-8 and adds that charset to the header.
                if (string.IsNullOrWhiteSpace(input.ContentType)) contentType = JSON_CONTENT_TYPE;
                using (var httpClient = new HttpClient())
                {
                    if (input.Timeout > 0)
                        httpClient.Timeout = TimeSpan.FromSeconds(input.Timeout);
                    else
                        httpClient.Timeout = TimeSpan.FromMinutes(10);

                    using (var content = new StringContent(input.RequestData, Encoding.UTF8, contentType))
                    {
                        // The client lives for this one request, so these default headers never
                        // reach another call. Content headers such as Content-Type are refused
                        // here and throw, which the catch below turns into an ErrorMessage.
                        AddHeaders(httpClient, input.Headers);
                        SetBearerToken(httpClient, input.Authenication);

                        using (var response = await httpClient.PostAsync(input.Url, content))
                        {
                            output.IsApiStatus = response.IsSuccessStatusCode;
                            output.StatusCode = (int)response.StatusCode;
                            if (response.IsSuccessStatusCode)
                            {
                                // Response headers are collected only for success codes and keep
                                // the first value of each; a failing reply leaves Headers null.
                                output.Headers = new List<HeaderInfo>();
                                foreach (var hdr in response.Headers)
                                    output.Headers.Add(new HeaderInfo { Key = hdr.Key, Value = hdr.Value.FirstOrDefault() });
                            }
                            else
                                output.ErrorMessage = $"Status Description : {response.StatusCode}";

                            using (HttpContent respContent = response.Content)
                            {
                                // The body is read for every status, so RawResponse holds the
                                // server's error text on a failing reply too.
                                output.RawResponse = await response.Content.ReadAsStringAsync();
                            }
                        }
                    }
                }
            }
            catch (System.Net.WebException wex)
            {
                if (wex.Status == System.Net.WebExceptionStatus.Timeout)
                {
                    output.ErrorMessage = wex.ToString();
                }
            }
            catch (Exception exc)
            {
                // Any exception whose message contains timeout, in any letter case, is tagged 408,
                // which PostAsync treats as final.
                if (exc.Message.ToLower().Contains("timeout"))
                    output.StatusCode = 408;
                output.ErrorMessage = exc.ToString();
            }
            return output;
        }
        private static void AddHeaders(HttpClient httpClient, Dictionary<string, string> headers)
        {
            if (headers != null && headers.Count > 0)
            {
                foreach (var s in headers)
                    httpClient.DefaultRequestHeaders.Add(s.Key, s.Value);
            }
        }

        private static void SetBearerToken(HttpClient httpClient, AuthenicationHeader authInfo)
        {
            if (authInfo != null)
            {
                // A null or blank token sends no Authorization header at all.
                if (!string.IsNullOrWhiteSpace(authInfo.Token))
                {
                    if (authInfo.IsBearer)
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authInfo.Token);
                    else
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authInfo.Token);
                }
            }
        }



        internal class HttpInput
        {
            internal const string JSON_CONTENT_TYPE = "application/json";
            internal const string XML_CONTENT_TYPE = "text/xml";
            public HttpInput()
            {
                // One attempt unless the caller changes it.
                RetryCount = 1;
            }

            public int Timeout { get; set; }

            public string Url { get; set; }
            public string RequestData { get; set; }
            public Dictionary<string, string> Headers { get; set; }
            public AuthenicationHeader Authenication { get; set; }

            public string ContentType { get; set; }
            public int RetryCount { get; set; }
        }

        internal class HttpOutput
        {
            public string Url { get; set; }
            public string RawRequest { get; set; }
            public string RawResponse { get; set; }
            public string ErrorMessage { get; set; }
            public bool IsApiStatus { get; set; }
            public int StatusCode { get; set; }
            public List<HeaderInfo> Headers { get; set; }
        }
        internal class HeaderInfo
        {
            public string Key { get; set; }
            public string Value { get; set; }
        }

        internal class AuthenicationHeader
        {
            public AuthenicationHeader(string token, bool isBearer=true)
            {
                Token = token;
                IsBearer = isBearer;
            }
            /// <summary>
            /// Builds the Basic credential by Base64-encoding the ASCII text user:password; for
            /// example, user a with password b gives YTpi.
            /// </summary>
            public AuthenicationHeader(string basicUserID, string basicPassword)
            {
                IsBearer = false;
                var storedBytes = Encoding.ASCII.GetBytes(basicUserID + ":" + basicPassword);
                Token = Convert.ToBase64String(storedBytes);
            }

            public string Token { get; private set; }

            public bool IsBearer { get; private set; }
        }
    }
}
