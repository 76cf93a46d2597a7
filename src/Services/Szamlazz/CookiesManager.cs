namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;

    using Resto.Front.Api.SzamlazzInvocePlugin.Extensions;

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
            if (request?.RequestUri == null || !request.RequestUri.IsAbsoluteUri)
                return;

            string header;
            lock (_lock)
                header = _cookies.GetCookieHeader(request.RequestUri);

            // Nothing kept for this address: no Cookie header at all.
            if (!string.IsNullOrEmpty(header))
                request.Headers.TryAddWithoutValidation(CookieHeader, header);
        }

        public void UpdateFrom(HttpResponseMessage response)
        {
            var uri = response?.RequestMessage?.RequestUri;
            if (uri == null || !uri.IsAbsoluteUri
                || !response.Headers.TryGetValues(SetCookieHeader, out IEnumerable<string> values))
                return;

            lock (_lock)
            {
                foreach (var value in values)
                {
                    try
                    {
                        _cookies.SetCookies(uri, value);
                    }
                    catch (CookieException e)
                    {
                        // The Agent has already answered: a cookie it set badly is only logged,
                        // so the answer is still read.
                        PluginContext.Log.DebugWarn($"Agent cookie ignored: {e.Message}");
                    }
                }
            }
        }
    }
}
