/*
 * Pairs a text description with a ProtocolType value, in a mutable object that starts empty and is
 * filled through read-write properties.
 */
using System.Runtime.CompilerServices;

namespace DorlaTor.ViewModel
{
    public class ProtocolDescription
    {
        private string description;
        /// <summary>
        /// Holds the default value of ProtocolType until the setter runs, and the setter stores any
        /// value it gets without checks.
        /// </summary>
        private ProtocolType protocolType;

        public ProtocolDescription()
        {
        }

        
        public string Description
        {
            [CompilerGenerated]
            get
            {
                return description;
            }
                
            [CompilerGenerated]
            set
            {
                description = value;
            }
        }

        
        public ProtocolType ProtocolType
        {
            [CompilerGenerated]
            get
            {
                return protocolType;
            }
                
            [CompilerGenerated]
            set
            {
                protocolType = value;
            }
        }
    }
}
