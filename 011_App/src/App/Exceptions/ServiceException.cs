/*
 * Exception for service errors; only code within the assembly can construct it.
 */
using System;
using App.Exceptions;

namespace App.Exceptions
{
	public class ServiceException : Exception
	{
		internal ServiceException(string message) : base(message) { }
	}
}
