/*
 * Process-wide store of named profiles, saved to a settings file through SettingsManager. The
 * first Instance call builds the only object and loads the file. A missing or unreadable file
 * gives an empty settings object instead of an error. Callers fetch profiles by name, which
 * creates them on demand, and then call Save. Save writes only while HasUnsavedChanges is set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using NLog;
using System.IO;
using Storage;


namespace DorlaTor
{
    class Settings
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private static Settings instance;

        /// <summary>
        /// Callers set this after changing profile data. Save writes nothing while it is false, and
        /// a failed write leaves it true so a later Save tries again.
        /// </summary>
        public bool HasUnsavedChanges;

        SettingsManager sm = new SettingsManager();

        DorlaTorSettings settings;

        private Settings()
        {

        }

        /// <summary>
        /// A synchronized static method locks on the type, so concurrent first calls create and
        /// load a single instance.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static Settings Instance()
        {
            if (instance == null)
            {
                instance = new Settings();
                instance.RefreshSettings();
            }
            return instance;
        }

        private string FileName => AppPathProvider.GetSettingsFilePath();

        [MethodImpl(MethodImplOptions.Synchronized)]
        void RefreshSettings()
        {
            settings = null;

            if (File.Exists(FileName))
            {
             
                try
                {
                    settings = sm.Load<DorlaTorSettings>(FileName);
                }
                catch (Exception ex)
                {
                    logger.WarnException("Failed to load profile settings. Using the default.", ex);

                    settings = null;
                }
            }

            if (settings == null)
            {
                settings = new DorlaTorSettings();
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Save()
        {
            if (HasUnsavedChanges)
            {
                try
                {
                    sm.Save(FileName, settings);
                }
                catch (Exception e)
                {
                    logger.WarnException("Failed to save profile settings. ", e);

                    return;
                }
            
                HasUnsavedChanges = false;
            }
        }


        [MethodImpl(MethodImplOptions.Synchronized)]
        public Profile GetOrCreateProfile(string name)
        {
            // The default settings object built in RefreshSettings has no list, so one is created
            // here before the first search.
            if (settings.profiles == null)
            {
                settings.profiles = new List<Profile>();
            }

            // Names are compared with ordinal ==, and the first match is returned, so a duplicate
            // name later in the list is never reached.
            foreach (Profile p in settings.profiles)
            {
                if (p.profileName == name)
                    return p;
            }

            Profile res = new Profile(name);
            settings.profiles.Add(res);

            return res;
        }

        public Profile GetMainLoginProfile()
        {
            return GetProfile(@" MainLogin");
        }
        /// <summary>
        /// subName is appended directly to the app's profile name: for a profile name P,
        /// GetMainLoginProfile asks for "P MainLogin" because of the leading space.
        /// </summary>
        public Profile GetProfile(string subName = null)
        {
            string name = AppPathProvider.GetProfileName();

            if (subName != null)
            {
                name += subName;
            }

            return GetOrCreateProfile(name);

        }
    }
}
