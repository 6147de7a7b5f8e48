/*
 * An exception that carries only a message, passed unchanged to the base Exception.
 */
using System;

namespace Diagnostics
{
	public class AppException(string message) : Exception(message)
	{
	}
}
