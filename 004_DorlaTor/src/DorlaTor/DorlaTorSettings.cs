/*
 * Serializable root of the stored profile settings, holding the profile list.
 */
using System;
using System.Collections.Generic;

namespace DorlaTor
{
    [Serializable]
    public class DorlaTorSettings
        {
        public List<Profile> profiles;
     
        }
}
