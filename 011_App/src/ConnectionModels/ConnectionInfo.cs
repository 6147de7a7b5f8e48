/*
 * Holds one connection's name, address and secret in private fields, each read and written only
 * through its own get and set methods.
 */
namespace ConnectionCredentials;

public class ConnectionInfo
{
    private string name;
    private string address;
    private string secret;

    public string GetName()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
    }

    public string GetAddress()
    {
        return address;
    }

    public void SetAddress(string value)
    {
        address = value;
    }

    public string GetSecret()
    {
        return secret;
    }

    /// <summary>
    /// Stores the value as given, with no check, so null or empty is kept.
    /// </summary>
    public void SetSecret(string value)
    {
        secret = value;
    }
}
