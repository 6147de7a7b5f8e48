using System;
using System.Collections.Generic;
using NLog;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Misc;
using DorlaTor.Core.WebApiInterface;

namespace SettingMerging;

/// <summary>
/// Applies changes to user settings.
/// </summary>
public class SettingMerger
{
    private static Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Applies changes to a UserSetting and returns the latest data.
    /// </summary>
    /// <typeparam name="T">UserSetting type</typeparam>
    /// <param name="currentSetting">Current user setting that holds value and enforcement state.</param>
    /// <param name="platformSetting">Configuration from the server.</param>
    /// <param name="optionallyApply">Applies the platform setting (only when it is enforced),
    /// this delegate should not apply settings that are not enforced.</param>
    /// <returns>The updated user setting.</returns>
    public static UserProfileSetting<T> MergeSetting<T>(
        UserProfileSetting<T> currentSetting,
        PlatformSetting<T> platformSetting,
        Action<PlatformSetting<T>> optionallyApply)
    {
        try
        {
            // With both null there is nothing to merge, so the null current setting is returned as
            // is.
            if (currentSetting == null && platformSetting == null)
            {
                Logger.Warn("Both old and new settings are null.");
                return currentSetting;
            }

            //if current setting exists but platform isn't provided (not enforced hence not sent by server)
            //then just keep current setting enforcement state
            if (currentSetting != null && platformSetting == null)
            {
                // A setting marked enforced locally is still re-applied when the server sends
                // nothing, so the client keeps the enforced value.
                if (currentSetting.Enforced) //for paranoia purposes (if this still did get enforced)
                {
                    ApplyToClient(new PlatformSetting<T>
                    {
                        EnforceClientValue = currentSetting.Enforced,
                        Value = currentSetting.Value,
                    }, optionallyApply);

                }

                return currentSetting;
            }

            // The first time the server sends a setting, it becomes the local setting whether or
            // not it is enforced; the delegate decides what to apply.
            if (currentSetting == null && platformSetting != null)
            {
                currentSetting = new UserProfileSetting<T>
                {
                    Enforced = platformSetting.EnforceClientValue,
                    Value = platformSetting.Value,
                };

                ApplyToClient(platformSetting, optionallyApply);

                return currentSetting;
            }

            // The local value differs from the server value and the server enforces it
            if (!IsEqual(currentSetting.Value, platformSetting.Value) && platformSetting.EnforceClientValue)
            {
                // The value is written locally only after the client accepted it, so a failed
                // apply leaves the stored value and enforcement state unchanged.
                var optionallyAppliedSuccessfully =  ApplyToClient(platformSetting, optionallyApply);

                if (platformSetting.EnforceClientValue && !optionallyAppliedSuccessfully )
                {
                    return currentSetting; //ignore the change if failed to change the value
                }

                currentSetting.Value = platformSetting.Value;
                currentSetting.Enforced = platformSetting.EnforceClientValue;

                if (currentSetting.Enforced) //for paranoia purposes (if this still did get enforced)
                    ApplyToClient(platformSetting, optionallyApply);

                return currentSetting;
            }

            // Values are equal or the server does not enforce: only the enforcement flag follows
            // the server, and the local value is kept.
            currentSetting.Enforced = platformSetting.EnforceClientValue;

            if (currentSetting.Enforced)
            {
                ApplyToClient(platformSetting, optionallyApply);
            }
        }
        catch (Exception e)
        {
            Logger.Error(e, "Unexpected exception when changing or applying the value of setting. ");
        }

        return currentSetting;
    }

    /// <summary>
    /// String sequences compare as multisets with ordinal comparison, so {"a","b"} equals {"b","a"}
    /// and order alone never counts as a change.
    /// </summary>
    private static bool IsEqual<T>(T current, T client)
    {
        if (typeof(IEnumerable<string>).IsAssignableFrom(typeof(T)))
        {
            return new MultiSetComparer<string>(StringComparer.Ordinal).Equals(current as IEnumerable<string>, client as IEnumerable<string>);

        }
        return EqualityComparer<T>.Default.Equals(current, client); //safe for null handling
    }

    /// <summary>
    /// Exceptions from the delegate are logged and turned into false, so one failed apply never
    /// escapes the merge.
    /// </summary>
    private static bool ApplyToClient<T>(PlatformSetting<T> userProfileSetting, Action<PlatformSetting<T>> optionallyApply)
    {
        try
        {
            optionallyApply.Invoke(userProfileSetting);
            return true;
        }
        catch(Exception e)
        {
            Logger.Error(e, "Unexpected exception while applying value for setting");
            return false;
        }
    }
}
