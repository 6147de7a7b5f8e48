/*
 * Reconciles a user's stored profile setting with the value the platform currently reports, and
 * puts values into effect through a caller-supplied callback. MergeSetting returns the setting to
 * keep. A missing stored setting is created from the platform value. A missing platform value
 * leaves the stored one as it is. When both exist, the platform value is taken only if it differs,
 * is enforced, and is applied successfully. TryApply logs and swallows exceptions thrown by the
 * callback.
 */
using System;
using System.Collections.Generic;
using DorlaTor.Core.Misc;
using NLog;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Core.Ipc.Model;

namespace ProfileSettings
{
	public class SettingsMerger
	{
		private static Logger Log;

		/// <summary>
		/// Any string sequence is compared with MultiSetComparer using ordinal comparison instead
		/// of the default equality; all other types use EqualityComparer&lt;T&gt;.Default.
		/// </summary>
		static bool AreEqual<T>(T observed, T settings)
		{
			if (typeof(IEnumerable<string>).IsAssignableFrom(typeof(T)))
			{
				var comparer = new MultiSetComparer<string>(StringComparer.Ordinal);
				return comparer.Equals(observed as IEnumerable<string>, settings as IEnumerable<string>);
			}
			return EqualityComparer<T>.Default.Equals(observed, settings);
		}

		/// <summary>
		/// Returns false instead of rethrowing, so a failing callback never stops the merge.
		/// </summary>
		static bool TryApply<T>(PlatformSetting<T> newSetting, Action<PlatformSetting<T>> callback)
		{
			try
			{
				callback(newSetting);
				return true;
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Unexpected exception while applying value for setting");
				return false;
			}
		}

		public static UserProfileSetting<T> MergeSetting<T>(UserProfileSetting<T> oldUserSetting, PlatformSetting<T> observedPlatform, Action<PlatformSetting<T>> callback)
		{
			try
			{
				if (oldUserSetting == null && observedPlatform == null)
				{
					Log.Warn("Both old and new settings are null.");
					// Returns null here, because oldUserSetting is null.
					return oldUserSetting;
				}

				if (oldUserSetting != null && observedPlatform == null)
				{
					// With no platform value, an enforced stored value is pushed again so that it
					// stays in effect.
					if (oldUserSetting.Enforced)
						TryApply<T>( new PlatformSetting<T>
						{
							EnforceClientValue = oldUserSetting.Enforced,
							Value = oldUserSetting.Value,
						} , callback);

					return oldUserSetting;
				}

				if (oldUserSetting == null && observedPlatform != null)
				{
					oldUserSetting = new UserProfileSetting<T>
					{
						Enforced = observedPlatform.EnforceClientValue,
						Value = observedPlatform.Value,
					};
					TryApply<T>(observedPlatform, callback);

					return oldUserSetting;
				}

				// A differing value that the platform does not enforce falls through below, so the
				// user's value is kept.
				if (!AreEqual<T>(oldUserSetting.Value, observedPlatform.Value) && observedPlatform.EnforceClientValue)
				{
					bool applySuccess = TryApply<T>(observedPlatform, callback);
					// EnforceClientValue is already true here; if applying fails, the stored
					// setting is returned unchanged.
					if (observedPlatform.EnforceClientValue && !applySuccess)
					{
						// Return the same unchanged, because setting failed to be applied.
						return oldUserSetting;
					}

					oldUserSetting.Value = observedPlatform.Value;
					oldUserSetting.Enforced = observedPlatform.EnforceClientValue;

					if (oldUserSetting.Enforced)
						TryApply<T>(observedPlatform, callback);

					return oldUserSetting;
				}

				// Reached when the values are equal or the platform does not enforce. Only the
				// flag is updated: stored "x" with a non-enforced platform value "y" keeps "x",
				// sets Enforced to false, and does not call the callback.
				oldUserSetting.Enforced = observedPlatform.EnforceClientValue;

				if (oldUserSetting.Enforced)
					TryApply<T>(observedPlatform, callback);
			}
			catch (Exception ex)
			{
				Log.Error(ex, "Unexpected exception when changing or applying the value of setting. ");
			}

			return oldUserSetting;
		}

		static SettingsMerger()
		{
			Log = LogManager.GetCurrentClassLogger();
		}
	}
}
