/*
 * An exception that pairs its message with an error kind, which defaults to Generic and is read
 * back through Code().
 */
using System;
using Contracts;

namespace Policies
{
	public class CodedException(string message, ErrorKind code = ErrorKind.Generic) : Exception(message)
	{
		private readonly ErrorKind _wrapperErrorCode = code;
		public ErrorKind Code() { return _wrapperErrorCode; }
	}
}
