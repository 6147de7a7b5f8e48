using System;
using ProtocolType = DorlaTor.Core.Ipc.Model.ProtocolType;

namespace CommandLineParsing
{
    /// <summary>
    /// The protocol named on the command line, if any: the first argument that is a protocol name.
    /// </summary>
    public class ConnectionStatus2
    {
        public ProtocolType? Protocol { get; private set; }

        public static ConnectionStatus2 FromCommandLineArgs(string[] args)
        {
            var result = new ConnectionStatus2();
            foreach (string arg in args ?? Array.Empty<string>())
            {
                if (Enum.TryParse(arg?.TrimStart('-', '/'), true, out ProtocolType protocol) && Enum.IsDefined(protocol))
                {
                    result.Protocol = protocol;
                    break;
                }
            }
            return result;
        }
    }
}
