/*
 * Sends command output either to the console as text or, in machine-readable mode, into one JSON
 * object printed by Flush. A single static instance, created human-readable, is shared through
 * GetInstance and can be swapped with SetInstance. In machine-readable mode plain lines are
 * dropped; fields, errors and results become keys, and help lines are joined. Nothing reaches the
 * console in that mode until Flush.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;

namespace Presentation
{
    public class CommandOutput
    {
        /// <summary>
        /// Callers fetch the instance on every call, so a swap through SetInstance applies to all
        /// later output.
        /// </summary>
        private static CommandOutput _instance = new CommandOutput(false);
        private bool _machineReadable;
        dynamic _data;
        private string _helpLines;

        public static CommandOutput GetInstance()
        {
            return _instance;
        }

        public static void SetInstance(CommandOutput output)
        {
            _instance = output;
        }
        
        public CommandOutput(bool machineReadable)
        {
            _machineReadable = machineReadable;
            // _data exists only in machine-readable mode, and every method that touches it checks
            // the flag first.
            if(_machineReadable)
                _data = new ExpandoObject();
        }

        public void Write(string msg)
        {
            if (_machineReadable)
                return;
            Console.Write(msg);
        }
        
        public void WriteLine(string msg = "")
        {
            if (_machineReadable)
                return;
            Console.WriteLine(msg);
        }
        
        public void WriteField(string key, string val )
        {
            if (_machineReadable)
            {
                AddEntry(key, val);
                return;
            }
            Console.Write(key + " : " + val);
        }
        
        public void WriteLineField(string key, string val )
        {
            if (_machineReadable)
            {
                AddEntry(key, val);
                return;
            }
            Console.WriteLine(key + " : " + val);
        }
        
        public void WriteError(string msg)
        {
            if (_machineReadable)
            {
                AddEntry("Exception", msg);
                return;
            }
            Console.WriteLine(msg);
        }

        public void Help(string line = "")
        {
            if (_machineReadable)
            {
                // Lines are joined with CRLF, e.g. Help("a") followed by Help() gives "a\r\n".
                if (_helpLines == null)
                    _helpLines = line;
                else
                    _helpLines += "\r\n" + line;
                return;
            }
            
            Console.WriteLine(line);
        }
        
        public void Result(string line = "")
        {
            if (_machineReadable)
                AddEntry("Result", line);
        }

        public void AddEntry(string key, object value)
        {
            // TryAdd keeps the first value for a key, so a second error or result under the same
            // key is dropped.
            if(_machineReadable)
                ((IDictionary<string, object>)_data).TryAdd(key, value);
        }

        public void Flush()
        {
            if (!_machineReadable) 
                return;
            
            // The help text is added last, under "Help", and only when the joined text is
            // non-empty.
            if(!string.IsNullOrEmpty(_helpLines))
                AddEntry("Help", _helpLines);
            
            Console.WriteLine(JsonConvert.SerializeObject(_data));
        }
    }
}
