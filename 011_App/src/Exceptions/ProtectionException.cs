/*
 * An exception that carries only a message and can be created only inside its own assembly.
 */
using System;

namespace Exceptions
{
	public class ProtectionException : Exception
	{
		internal ProtectionException(string message)
			: base(message)
		{
		}
	}
}
