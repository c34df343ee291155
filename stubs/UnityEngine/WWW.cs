// Stand-in for the engine's WWW and WWWForm: real HTTP through .NET's HttpClient, done at once (synchronously)
// when the WWW is made, so `yield return www` waits only the frame it yields.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace UnityEngine
{
    public class WWW
    {
        static readonly HttpClient client = new HttpClient();

        public string text { get; private set; }

        // Empty when the status is a success, else the status or the failure's message.
        public string error { get; private set; }

        public WWW(string url) : this(url, null)
        {
        }

        public WWW(string url, WWWForm form)
        {
            text = string.Empty;
            error = string.Empty;
            try
            {
                HttpResponseMessage response = form == null
                    ? client.GetAsync(url).Result
                    : client.PostAsync(url, new FormUrlEncodedContent(form.fields)).Result;
                text = response.Content.ReadAsStringAsync().Result;
                if (!response.IsSuccessStatusCode)
                {
                    error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception exception)
            {
                error = exception.GetBaseException().Message;
            }
        }

        public static string EscapeURL(string s)
        {
            return WebUtility.UrlEncode(s);
        }

        public static string UnEscapeURL(string s)
        {
            return WebUtility.UrlDecode(s);
        }
    }

    public class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();

        public void AddField(string fieldName, string value)
        {
            fields.Add(new KeyValuePair<string, string>(fieldName, value));
        }
    }
}
