/*
 * Holds a username and password pair in a mutable object that can be created empty and filled
 * through its read-write properties.
 */
using Newtonsoft.Json;
using System.Runtime.CompilerServices;

namespace DorlaTor.ViewModel
{
    public class FreeTrialAccount
    {
        /// <summary>
        /// Both fields stay null until set, and the setters store any value, null or empty
        /// included, without checks.
        /// </summary>
        private string username;
        private string password;

        public FreeTrialAccount()
        {
        }

        
        public string Username
        {
            [CompilerGenerated]
            get
            {
                return username;
            }
                
            [CompilerGenerated]
            set
            {
                username = value;
            }
        }

        
        public string Password
        {
            [CompilerGenerated]
            get
            {
                return password;
            }
                
            [CompilerGenerated]
            set
            {
                password = value;
            }
        }
    }
}
