namespace Zenrora.WireGuard.API;

/// <summary>
/// <c>wireguard.dll</c> log priority. Values are equal to the native enum so
/// they pass straight through without translation. Exposed publicly so
/// <see cref="WireGuardAPI.NativeLogReceived"/> subscribers can branch on level.
/// </summary>
public enum WireGuardLogLevel
{
    Info = 0,
    Warn = 1,
    Error = 2,
}
