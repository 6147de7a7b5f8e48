/*
 * Stores an object identifier and an X and Y position as doubles, in a mutable object created
 * empty and filled through read-write properties.
 */
using System.Runtime.CompilerServices;

namespace DorlaTor.ViewModel
{
    public class MapFlag
    {
        private string objectId;
        /// <summary>
        /// Both coordinates are 0.0 until set, so an unset flag reads as sitting at the origin
        /// rather than as missing; any double, NaN or infinity included, is stored unchanged.
        /// </summary>
        private double positionX;
        private double positionY;

        public MapFlag()
        {
        }

        
        public string ObjectId
        {
            [CompilerGenerated]
            get
            {
                return objectId;
            }
                
            [CompilerGenerated]
            set
            {
                objectId = value;
            }
        }

        
        public double PositionX
        {
            [CompilerGenerated]
            get
            {
                return positionX;
            }
                
            [CompilerGenerated]
            set
            {
                positionX = value;
            }
        }

        
        public double PositionY
        {
            [CompilerGenerated]
            get
            {
                return positionY;
            }
                
            [CompilerGenerated]
            set
            {
                positionY = value;
            }
        }
    }
}
