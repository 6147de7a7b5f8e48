namespace DorlaTor.Core.Ipc.Model;

/// <summary>
/// A user setting together with whether the administrator enforces it.
/// </summary>
public class UserProfileSetting<T>
{
    public T Value { get; set; }

    /// <summary>
    /// An enforced setting is not changed by the user.
    /// </summary>
    public bool Enforced { get; set; }

    public static explicit operator T(UserProfileSetting<T> setting) => setting.Value;

    public static explicit operator UserProfileSetting<T>(T value) => new UserProfileSetting<T> { Value = value };
}
