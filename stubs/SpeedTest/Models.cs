// Stand-in for the settings and server models of the SpeedTest client library (see SpeedTest.csproj).
using System.Collections.Generic;

namespace SpeedTest.Models
{
    public class Settings
    {
        public List<Server> Servers { get; set; } = new List<Server>();

        public TransferSettings Download { get; set; } = new TransferSettings();

        public TransferSettings Upload { get; set; } = new TransferSettings();
    }

    public class TransferSettings
    {
        public int ThreadsPerUrl { get; set; } = 2;
    }

    public class Server
    {
        public string Name { get; set; }

        public string Country { get; set; }

        public string Sponsor { get; set; }

        public string Url { get; set; }

        /// <summary>Distance from the client, in metres.</summary>
        public double Distance { get; set; }

        /// <summary>Milliseconds.</summary>
        public int Latency { get; set; }
    }
}
