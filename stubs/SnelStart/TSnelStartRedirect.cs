// The SNELSTART_URL setting: sends the plug-in's requests for the SnelStart API hosts to the
// replacement at that URL, with the same path and query.
using System;
using System.Net;

namespace SnelStart
{
    public class TSnelStartRedirect : IWebRequestCreate
    {
        /// <summary>
        /// Read at each request: RegisterPrefix keeps the first creator of a prefix for the life of
        /// the process, so a later Register only moves the target.
        /// </summary>
        private static Uri mTarget;

        /// <summary>
        /// Points the API hosts at SNELSTART_URL, where it is set.
        /// </summary>
        public static void Register()
        {
            string Url = Environment.GetEnvironmentVariable("SNELSTART_URL");
            if (string.IsNullOrEmpty(Url))
                return;
            mTarget = new Uri(Url);
            WebRequest.RegisterPrefix("https://auth.snelstart.nl/", new TSnelStartRedirect());
            WebRequest.RegisterPrefix("https://b2bapi.snelstart.nl/", new TSnelStartRedirect());
        }

        public WebRequest Create(Uri aUri)
        {
            return WebRequest.Create(new Uri(mTarget, aUri.PathAndQuery));
        }
    }
}
