/*
 * Dictionary with string keys that holds "dll" and "method" entries from construction, plus one
 * context object kept outside the entries.
 */
using System.Collections.Generic;

namespace Native.Interop
{
	public class NativeImport : Dictionary<string, object>
	{
		private object _context;

		public NativeImport(string dll, string method)
		{
			base["dll"] = dll;
			base["method"] = method;
		}

		public object GetContext()
		{
			return _context;
		}

		public void SetContext(object context)
		{
			_context = context;
		}
	}
}
