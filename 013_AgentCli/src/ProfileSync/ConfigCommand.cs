/*
 * Reads and edits the user profile held by the service, using the IPC client. LogProfileAsync
 * prints each browsable property and captures the raw values under "ProfileData". SetSettingAsync
 * finds a property by name, converts the string value, and sends the whole modified profile back.
 * Each call fetches a fresh profile, so no state is kept beyond the client.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using DorlaTor.Core.Ipc.Model;

namespace ProfileSync
{
    public class ConfigCommand
    {
        private readonly ProfileServices.DorlaTorIpcClient _ipc;

        public ConfigCommand(ProfileServices.DorlaTorIpcClient ipc)
        {
            _ipc = ipc;
        }
        public ProfileServices.DorlaTorIpcClient GetClient()
        {
            return _ipc;
        }

        public async Task LogProfileAsync()
        {
            ConsoleOutput.OutputLogger.Instance.WriteLine("ProfileData");
            var profileData = new ExpandoObject();
            var profile = await GetClient().GetUserProfileAsync();
            if (profile == null)
            {
                ConsoleOutput.OutputLogger.Instance.WriteLine("Profile data: not available");
                return;
            }

            // A property without a BrowsableAttribute counts as browsable; only one marked
            // Browsable(false) is skipped.
            foreach (var p in profile.GetType().GetProperties())
            {
                var attr = p.GetCustomAttributes(typeof(BrowsableAttribute), false)
                    .OfType<BrowsableAttribute>().FirstOrDefault();
                var browsable = attr?.Browsable ?? true;
                if (browsable)
                {
                    // The raw value goes into the capture dictionary before list formatting, so
                    // captured output keeps the collection; TryAdd ignores a repeated property
                    // name.
                    object value = p.GetValue(profile);
                    ((IDictionary<string, object>)profileData).TryAdd(p.Name, value);
                    // Strings are excluded even though they are enumerable; a list [a, b] prints
                    // "a,b", and an empty list prints "<empty>".
                    if (value is System.Collections.IEnumerable list and not string)
                    {
                        value = list.GetEnumerator().MoveNext() == false
                            ? "<empty>"
                            : string.Join(",", list.Cast<object>());
                    }

                    ConsoleOutput.OutputLogger.Instance.WriteLine($"{p.Name} = {value}");
                }
            }

            ConsoleOutput.OutputLogger.Instance.Capture("ProfileData", profileData);
        }

        public async Task<bool> SetSettingAsync(string settingName, string value)
        {
            var profile = await GetClient().GetUserProfileAsync();
            if (profile == null)
            {
                ConsoleOutput.OutputLogger.Instance.WriteError("Profile data: not available");
                return false;
            }
            // GetProperty matches the name case-sensitively, so "theme" does not find a property
            // named Theme.
            var p = profile.GetType().GetProperty(settingName);
            if (p == null)
            {
                ConsoleOutput.OutputLogger.Instance.WriteError("Invalid config item " + settingName);
                return false;
            }

            try
            {
                // An enforced boolean setting is refused, returning false with no message;
                // otherwise a new wrapper keeps Enforced and takes a value from bool.Parse, which
                // accepts "true" or "false" in any case.
                if (p.PropertyType == typeof(UserProfileSetting<bool>))
                {
                    var s = (UserProfileSetting<bool>)p.GetValue(profile);
                    if (s.Enforced)
                    {
                        return false;
                    }

                    p.SetValue(profile, new UserProfileSetting<bool>{Enforced = s.Enforced, Value = bool.Parse(value) });
                }
                else
                {
                    // Other types use their TypeDescriptor converter, for example "5" to int;
                    // conversion errors and setter errors fall into the catch below.
                    var t = TypeDescriptor.GetConverter(p.PropertyType);
                    var newValue = t.ConvertFromString(value);
                    p.SetValue(profile, newValue);
                }
            }
            catch
            {
                ConsoleOutput.OutputLogger.Instance.WriteError("Invalid config value " + value);
                return false;
            }

            // Reached only after a successful set; the whole profile object is sent back, not just
            // the changed property.
            await GetClient().UpdateUserProfileAsync(profile);
            ConsoleOutput.OutputLogger.Instance.WriteLine(settingName + " was set to " + value);
            ConsoleOutput.OutputLogger.Instance.Result("done");
            return true;
        }
   }
}
