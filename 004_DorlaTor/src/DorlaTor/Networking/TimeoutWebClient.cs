using System;
using System.Net;

namespace DorlaTor.Networking
{
    /// <summary>
    /// A web client whose requests give up after TimeoutMilliseconds.
    /// </summary>
#pragma warning disable SYSLIB0014 // WebClient and WebRequest are what the tray icon download uses.
    public class TimeoutWebClient : WebClient
    {
        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public int TimeoutMilliseconds { get; set; } = 100000;

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = TimeoutMilliseconds;
            return request;
        }
    }
#pragma warning restore SYSLIB0014
}
