/*
 * Event data carrying a command string and its argument array through get/set methods; both stay
 * null until set.
 */
using System;

namespace CommandLine
{
	public class CommandLineEventArgs : EventArgs
	{
		private string[] args;

		private string command;

		public string[] Args()
		{
			return this.args;
		}

		public void SetArgs(string[] value)
		{
			this.args = value;
		}

		public string Command()
		{
			return this.command;
		}

		public void SetCommand(string value)
		{
			this.command = value;
		}
	}
}
