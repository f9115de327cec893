/*
 * Extends WebClient so that each request it creates carries a settable timeout in milliseconds.
 * The default is 100000 (100 seconds), and GetWebRequest applies it before the request is sent.
 */
namespace EfileUpload
{
    using System;
    using System.Net;

    using NLog;

    public class ExtendedWebClient : WebClient
    {
        public int Timeout { get; set; }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public ExtendedWebClient()
        {
            this.Timeout = 100000;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            Logger.Trace("Setting the address to [{0}].", address);
            var w = base.GetWebRequest(address);
            if (w != null)
            {
                w.Timeout = this.Timeout;
            }

            return w;
        }
    }
}
