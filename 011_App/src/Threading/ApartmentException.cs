/*
 * Exception that wraps an underlying failure. Its fixed message tells the caller to run the main
 * method on a single-threaded apartment using STAThread.
 */
using System;

namespace Threading
{
    public class ApartmentException : Exception
    {
        public ApartmentException(
            Exception innerException) 
            : base(
                @"This library requires use of a single-threaded apartment. Decorate your main method with the [STAThread] attribute."
                +@" See http://msdn.microsoft.com/en-gb/library/windows/desktop/ms680112(v=vs.85).aspx for more documentation", 
                innerException)
        {
        }
    }
}
