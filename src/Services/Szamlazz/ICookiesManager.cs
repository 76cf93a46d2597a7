using System.Net.Http;

namespace Resto.Front.Api.SzamlazzInvocePlugin.Services.Szamlazz
{
    /// <summary>
    /// Keeps the Agent's session cookies between calls; the HTTP handler keeps none.
    /// </summary>
    internal interface ICookiesManager
    {
        /// <summary>Adds the cookies kept for the request's address as its Cookie header.</summary>
        void AddTo(HttpRequestMessage request);

        /// <summary>Keeps the cookies the answer sets (Set-Cookie).</summary>
        void UpdateFrom(HttpResponseMessage response);
    }
}
