/*
 * Event arguments carrying one string key and one string value, both settable.
 */
namespace Events;

using System;

public class TextEventArgs : EventArgs
{
    public string Key { get { return key; } set { key = value; } }
    public string Value { get { return value; } set { this.value = value; } }
    private string key;
    private string value;
}
