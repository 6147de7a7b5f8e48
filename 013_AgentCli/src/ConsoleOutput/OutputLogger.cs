/*
 * Sends command output either straight to the console or, in JSON mode, into one object printed at
 * the end. In text mode the write methods print at once and the capture methods do nothing. In
 * JSON mode plain lines are dropped, while named values, errors and results become keys and help
 * lines are joined into one string. Callers use the shared Instance, which starts in text mode
 * until SetInstance replaces it; in JSON mode nothing appears until WriteCapturedJson is called.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ConsoleOutput;

public class OutputLogger
{
    private bool jsonMode;

    /// <summary>
    /// Created only in JSON mode and null otherwise, so every use sits behind a jsonMode check.
    /// </summary>
    private System.Dynamic.ExpandoObject captured;

    /// <summary>
    /// Stays null until the first Help call in JSON mode.
    /// </summary>
    private string helpText;

    private static OutputLogger instance;

    public static OutputLogger Instance => instance;

    public static void SetInstance(OutputLogger logger)
    {
        instance = logger;
    }

    public OutputLogger(bool jsonMode)
    {
        this.jsonMode = jsonMode;
        if (jsonMode)
        {
            captured = new System.Dynamic.ExpandoObject();
        }
    }

    public void Write(string text)
    {
        if (!jsonMode)
        {
            Console.Write(text);
        }
    }

    public void WriteLine(string text = "")
    {
        if (!jsonMode)
        {
            Console.WriteLine(text);
        }
    }

    // Title, InfoLine and WriteResult print a plain line as WriteLine does: the obfuscated twin
    // (App/Cli/Program.cs, ProfileSync/ConfigCommand.cs) and the older copies of the
    // commands write these same lines with their WriteLine.
    public void Title(string text) => WriteLine(text);

    public void InfoLine(string text) => WriteLine(text);

    public void WriteResult(string text) => WriteLine(text);

    public void WriteNamed(string name, string value)
    {
        if (!jsonMode)
        {
            Console.Write(name + " : " + value);
        }
        else
        {
            Capture(name, value);
        }
    }

    public void WriteNamedLine(string name, string value)
    {
        if (!jsonMode)
        {
            Console.WriteLine(name + " : " + value);
        }
        else
        {
            Capture(name, value);
        }
    }

    /// <summary>
    /// In JSON mode the message is stored under the key "Exception", not printed.
    /// </summary>
    public void WriteError(string message)
    {
        if (jsonMode)
        {
            Capture("Exception", message);
        }
        else
        {
            Console.WriteLine(message);
        }
    }

    public void Help(string line = "")
    {
        if (jsonMode)
        {
            if (helpText == null)
            {
                helpText = line;
            }
            else
            {
                // Lines are joined with CRLF, so Help("a") then Help("b") gives "a\r\nb".
                helpText = helpText + "\r\n" + line;
            }
        }
        else
        {
            Console.WriteLine(line);
        }
    }

    public void Result(string line = "")
    {
        if (jsonMode)
        {
            Capture("Result", line);
        }
    }

    public void Capture(string key, object value)
    {
        if (jsonMode)
        {
            // TryAdd keeps the first value for a key and ignores later ones, so two WriteError
            // calls keep only the first message.
            captured.TryAdd(key, value);
        }
    }

    public void WriteCapturedJson()
    {
        if (jsonMode)
        {
            if (!string.IsNullOrEmpty(helpText))
            {
                // Help is added last, just before serializing; an existing "Help" key would win.
                Capture("Help", helpText);
            }
            Console.WriteLine(JsonConvert.SerializeObject(captured));
        }
    }

    static OutputLogger()
    {
        instance = new OutputLogger(jsonMode: false);
    }
}
