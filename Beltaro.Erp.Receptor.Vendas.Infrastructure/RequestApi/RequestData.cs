using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Beltaro.Erp.RequestApi
{
    /// <summary>
    /// Calls the provider with "Authorization: Basic &lt;token&gt;" and throws when the reply is not a
    /// success status, with the status and the reply body in the message.
    /// </summary>
    public class RequestData : IRequestData
    {
        public string Post(string url_, string json_, string token_)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, url_) { Content = new StringContent(json_, Encoding.UTF8, "application/json") }, token_);
        }

        public void Delete(string url_, string token_)
        {
            Send(new HttpRequestMessage(HttpMethod.Delete, url_), token_);
        }

        private string Send(HttpRequestMessage request_, string token_)
        {
            using (HttpClient _objHttpClient = new HttpClient())
            {
                request_.Headers.Authorization = new AuthenticationHeaderValue("Basic", token_);
                HttpResponseMessage response = _objHttpClient.Send(request_);
                string body = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode) { throw new Exception("Status " + (int)response.StatusCode + ": " + body); }
                return body;
            }
        }
    }
}
