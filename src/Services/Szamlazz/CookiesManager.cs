using System.Collections.Generic;
using System.Net;
using System.Net.Http;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// The cookies of the Agent, kept in memory for the life of the plugin. The container applies
    /// the domain, path and expiry of each cookie.
    /// </summary>
    internal class CookiesManager : ICookiesManager
    {
        private const string SetCookieHeader = "Set-Cookie";
        private const string CookieHeader = "Cookie";

        private readonly CookieContainer _cookies = new CookieContainer();
        private readonly object _lock = new object();

        public void AddTo(HttpRequestMessage request)
        {
            string header;
            lock (_lock)
                header = _cookies.GetCookieHeader(request.RequestUri);

            // Nothing kept for this address: no Cookie header at all.
            if (!string.IsNullOrEmpty(header))
                request.Headers.TryAddWithoutValidation(CookieHeader, header);
        }

        public void UpdateFrom(HttpResponseMessage response)
        {
            if (!response.Headers.TryGetValues(SetCookieHeader, out IEnumerable<string> values))
                return;

            lock (_lock)
            {
                foreach (var value in values)
                    _cookies.SetCookies(response.RequestMessage.RequestUri, value);
            }
        }
    }
}
