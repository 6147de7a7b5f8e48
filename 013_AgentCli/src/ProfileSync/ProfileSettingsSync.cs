/*
 * Reads and changes the user's profile through the IPC client and reports through the shared
 * OutputLogger. LoadProfileAsync prints each browsable profile property as name = value and
 * captures the raw values under ProfileData for JSON output. TrySetSettingAsync finds one property
 * by name and converts the text value to that property's type. It sends the whole profile back
 * only when the lookup and conversion both succeed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ConsoleOutput;
using DorlaTor.Core.Ipc.Model;

namespace ProfileSync;

public class ProfileSettingsSync
{
    private readonly ProfileServices.DorlaTorIpcClient ipcClient;

    public ProfileSettingsSync(ProfileServices.DorlaTorIpcClient ipcClient)
    {
        this.ipcClient = ipcClient;
    }

    public ProfileServices.DorlaTorIpcClient GetClient()
    {
        return ipcClient;
    }

    public async Task LoadProfileAsync()
    {
        OutputLogger.Instance.WriteLine("ProfileData");
        ExpandoObject profileData = new ExpandoObject();
        UserProfile userProfile = await GetClient().GetUserProfileAsync();
        if (userProfile == null)
        {
            // Returns before anything is captured, so JSON output then has no ProfileData key.
            OutputLogger.Instance.WriteLine("Profile data: not available");
            return;
        }
        PropertyInfo[] properties = userProfile.GetType().GetProperties();
        foreach (PropertyInfo propertyInfo in properties)
        {
            // A property with no BrowsableAttribute counts as browsable; only one marked
            // Browsable(false) is skipped.
            if (propertyInfo.GetCustomAttributes(typeof(BrowsableAttribute), inherit: false).OfType<BrowsableAttribute>().FirstOrDefault()
                ?.Browsable ?? true)
            {
                object value = propertyInfo.GetValue(userProfile);
                // The raw value is stored before the display formatting below, so JSON keeps the
                // collection itself rather than the joined string.
                profileData.TryAdd(propertyInfo.Name, value);
                if (value is IEnumerable enumerable && !(value is string))
                {
                    // Non-string collections print as a comma list, so a list of 1 and 2 shows
                    // "1,2" and an empty one shows "<empty>".
                    value = (enumerable.GetEnumerator().MoveNext() ? string.Join(",", enumerable.Cast<object>()) : "<empty>");
                }
                OutputLogger.Instance.WriteLine($"{propertyInfo.Name} = {value}");
            }
        }
        OutputLogger.Instance.Capture("ProfileData", profileData);
    }

    public async Task<bool> TrySetSettingAsync(string settingName, string value)
    {
        UserProfile userProfile = await GetClient().GetUserProfileAsync();
        if (userProfile == null)
        {
            OutputLogger.Instance.WriteError("Profile data: not available");
            return false;
        }
        // Matches a public property by its exact, case-sensitive name.
        PropertyInfo property = userProfile.GetType().GetProperty(settingName);
        if (property == null)
        {
            OutputLogger.Instance.WriteError("Invalid config item " + settingName);
            return false;
        }
        try
        {
            if (property.PropertyType == typeof(UserProfileSetting<bool>))
            {
                UserProfileSetting<bool> userProfileSetting = (UserProfileSetting<bool>)property.GetValue(userProfile);
                // An enforced setting is refused without any error message, and the profile is not
                // sent.
                if (userProfileSetting.Enforced)
                {
                    return false;
                }
                // bool.Parse takes "true" or "False" in any case, but "1" or "yes" throws and ends
                // in the catch below.
                property.SetValue(userProfile, new UserProfileSetting<bool>
                {
                    Enforced = userProfileSetting.Enforced,
                    Value = bool.Parse(value)
                });
            }
            else
            {
                // Other property types go through their TypeDescriptor converter, and any
                // conversion failure is reported as an invalid value.
                object convertedValue = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(value);
                property.SetValue(userProfile, convertedValue);
            }
        }
        catch
        {
            OutputLogger.Instance.WriteError("Invalid config value " + value);
            return false;
        }
        // This call sits outside the try, so an update failure propagates to the caller instead of
        // being reported here.
        await GetClient().UpdateUserProfileAsync(userProfile);
        OutputLogger.Instance.WriteLine(settingName + " was set to " + value);
        OutputLogger.Instance.Result("done");
        return true;
    }
}
