/*
 * Exception carrying a domain name as its message, creatable only inside its own assembly.
 */
using System;

namespace FilterExceptions
{
    public class FilterRuleException : Exception
    {
        internal FilterRuleException(string domainName):base(domainName)
        {
            
        }
    }
}
