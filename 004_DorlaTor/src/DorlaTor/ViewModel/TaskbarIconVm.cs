using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using DorlaTor.Core.Vpn;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System;
using System.Windows.Forms;
using System.Windows.Automation;
using NLog;
using DorlaTor.Core;
using DorlaTor.Core.Authentication;
using DorlaTor.Core.Context;
using DorlaTor.Core.Events;
using DorlaTor.Core.Http;
using DorlaTor.Core.Implementations;
using DorlaTor.Core.Interfaces;
using DorlaTor.Core.Notifications;
using DorlaTor.Core.Models;
using DorlaTor.Core.Models.Authentication;
using DorlaTor.Core.Models.Connection;
using DorlaTor.Core.Network;
using DorlaTor.Core.Billing;
using DorlaTor.Core.Services.Authentication;
using DorlaTor.Core.WebApiInterface;
using DorlaTor.Languages;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ImageLoading;
using DorlaTor.Networking;
using ImageConversion;
using App.Shell;
using SSOToolbox;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization.Json;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// View model behind the WinForms tray icon. The icon follows connection state, sign-in and SWG
    /// state, and the light or dark taskbar theme.
    /// </summary>
    public class TaskbarIconVm : ViewModelBase, ITaskbarIconVm
    {
        #region members

        private static NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private NotifyIcon taskbarIcon;
        private VPNConnectionState _connectionState;
        private bool _isSwgEnabled;
        private bool _isUserSignedIn;

        /// <summary>
        /// Tray icon text, truncated to the maximum length of 127 characters.
        /// </summary>
        public string Text
        {
            get
            {
                // Init must run first: taskbarIcon is null before then and this getter throws.
                return taskbarIcon.Text;
            }

            set
            {
                if (string.Equals(Text, value, StringComparison.Ordinal))
                    return;
                // Longer text is cut to 127 characters, e.g. a 200-character status keeps
                // characters 0 to 126; a null value throws.
                taskbarIcon.Text = (value.Length > 127 ? value.Substring(0, 127) : value);
                RaisePropertyChanged(nameof(Text));
            }
        }

        public VPNConnectionState ConnectionState
        {
            get { return _connectionState; }
            set
            {
                // Set already skips equal values and raises; the extra RaisePropertyChanged makes
                // any real change notify twice.
                if (_connectionState == value) 
                    return;
                // The icon is rebuilt only when the value really changes.
                if (Set(nameof(ConnectionState), ref _connectionState, value))
                    UpdateIcon();
                RaisePropertyChanged(nameof(ConnectionState));
            }
        }

        public bool IsSwgEnabled
        {
            get { return _isSwgEnabled; }
            set
            {
                if (_isSwgEnabled == value)
                    return;
                if (Set(nameof(IsSwgEnabled), ref _isSwgEnabled, value))
                    UpdateIcon();
                RaisePropertyChanged(nameof(IsSwgEnabled));
            }
        }

        public bool IsUserSignedIn
        {
            get { return _isUserSignedIn; }
            set
            {
                if (_isUserSignedIn == value)
                    return;
                if (Set(nameof(IsUserSignedIn), ref _isUserSignedIn, value))
                    UpdateIcon();
                RaisePropertyChanged(nameof(IsUserSignedIn));
            }
        }
        #endregion members

        public TaskbarIconVm()
        {
            // The static event keeps this instance alive; nothing here unsubscribes.
            LanguageManager.LanguageChanged += ChangeLanguage;
        }
               
        /// <summary>
        /// Change the language of the app.
        /// </summary>
        /// <param name="cultureCode">The culture code of the selected language.</param>
        public void ChangeLanguage(string cultureCode)
        {
            LanguageManager.SetThreadCulture(cultureCode);
        }

        /// <summary>
        /// loads an icon from resources to set the system tray icon.
        /// </summary>
        /// <param name="iconPath">
        /// relative path to the icon that starts with "/Skin"
        /// e.g.: /Skin/...
        /// </param>
        private static Icon LoadIconFromResources(string iconPath)
        {
            return LoadIconFromResources(PackImageConverter.BuildPackUri(iconPath));
        }

        /// <summary>
        /// Loads an icon from resources or from the web, using the images cache for web images.
        /// </summary>
        private static Icon LoadIconFromResources(Uri imgUri)
        {
            try
            {
                // Pack URIs come from the app's embedded resources; any other scheme goes through
                // the image cache and then the web.
                if (imgUri.Scheme == "pack")
                {
                    System.Windows.Resources.StreamResourceInfo sri = null;
                    try
                    {
                        sri = System.Windows.Application.GetResourceStream(imgUri);
                    }
                    catch (Exception)
                    {
                        // A failed resource lookup is logged and the method falls through to
                        // return null.
                        Logger.Error($"Weird! Failed to get resource image from {imgUri}");
                    }

                    if (sri != null)
                    {
                        using (var stream = sri.Stream)
                        {
                            return new Icon(stream);
                        }
                    }
                }
                else
                {
                    // try to get the Image from the app cache
                    var imagesCache = WpfApplication.GetCurrent().GetServices().ImagesCache;
                    // A cache miss returns null and the image is then downloaded and saved to the
                    // cache.
                    Stream stream = imagesCache.LoadFromCache(imgUri);

                    var wc = new TimeoutWebClient();
                    // 5 * 1000 = 5000 ms, the longest a download may block the icon update.
                    wc.TimeoutMilliseconds = 5 * 1000;
                    wc.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                        System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
                    using (var webClient = wc)
                    {
                        if (stream == null)
                        {
                            stream = webClient.OpenRead(imgUri);
                            // SaveToCache is given the same stream that is then converted, so the
                            // conversion relies on that stream still being readable from its
                            // current position.
                            imagesCache.SaveToCache(imgUri.OriginalString, stream);
                        }
                        var ms = new MemoryStream();
                        using (stream)
                        {
                            // Converts the image to a 32-pixel icon in a memory stream that the
                            // Icon constructor can read.
                            PngToIconConverter.ConvertToIcon(stream, ms, 32, false);
                        }

                        // seek back so Icon constructor can read the image
                        ms.Seek(0, SeekOrigin.Begin);

                        try
                        {
                            return new Icon(ms);
                        }
                        catch (Win32Exception ex)
                        {
                            // on WinXP high color depth icons throw, so the error is ignored there
                            if (Core.WinVersions.IsWin7OrHigher || ex.NativeErrorCode != 0)
                            {
                                throw;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, never thrown, and the caller gets a null icon.
                Logger.Error(ex);
            }

            return null;
        }

        /// <summary>
        /// Returns the relative path to the app icon in the resources, based on the app/taskbarIcon state and the
        /// taskbar theme.
        /// </summary>
        public string GetRelativeImgResourcePath()
        {
            return GetRelativeImgResourcePath(IsLightTaskbarTheme());
        }

        /// <summary>
        /// Returns the relative path to the app icon in the resources, based on the app/taskbarIcon state and the
        /// specified taskbar theme.
        /// </summary>
        public string GetRelativeImgResourcePath(bool isLightTaskbarTheme)
        {
            string _stateIcoBase = GetStateIcoBaseName();
            if (_stateIcoBase == null)
            {
                return null;
            }

            // Example: connected on a light taskbar gives
            // "/Skin/images/icons/connected_light.ico".
            string _isLightSuffix = isLightTaskbarTheme ? "_light" : string.Empty;
            string _relIcoPath = $"/Skin/images/icons/{_stateIcoBase}{_isLightSuffix}.ico";

            return _relIcoPath;
        }

        /// <summary>
        /// Returns the icon base name to be used (without suffix and extension) for the current state.
        /// </summary>
        /// <returns>icon base name on null</returns>
        private string GetStateIcoBaseName()
        {
            // Signed out with SWG off always shows "disconnect", whatever the connection state is.
            if (!IsUserSignedIn && !IsSwgEnabled)
            {
                return "disconnect";
            }

            switch (ConnectionState)
            {
                case VPNConnectionState.Dedicated:
                case VPNConnectionState.Connected:
                    return "connected";

                case VPNConnectionState.Connecting:
                case VPNConnectionState.Encrypting:
                    return "connecting";

                case VPNConnectionState.Disconnected:
                    return "tray_open";
            }

            // States not listed give null, and UpdateIcon then keeps the current icon.
            return null;
        }

        private static bool IsLightTaskbarTheme()
        {
            try
            {
                var personalizeKey = Registry.GetValue(
                                        @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                                        "SystemUsesLightTheme", 0);
                // A missing value reads as the default 0, so dark; a value of a non-int type also
                // counts as dark.
                return personalizeKey is int intVal && (intVal != 0);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to read taskbar theme, defaulting to dark");
                return false;
            }
        }

        /// <summary>
        /// Updates the system tray icon according to the current application/taskbarIcon state.
        /// </summary>
        private void UpdateIcon()
        {
            // State can change before Init, so nothing is drawn until Init runs and then it
            // catches up.
            if (taskbarIcon == null)
            {
                return;
            }

            var relPath = GetRelativeImgResourcePath();
            if (string.IsNullOrEmpty(relPath))
            {
                return;
            }

            // A null result from the loader leaves the tray with no icon.
            taskbarIcon.Icon = LoadIconFromResources(relPath);
        }

        public void Init(NotifyIcon taskbarIcon)
        {
            this.taskbarIcon = taskbarIcon;
            // Reads the value back from the same icon, so this assigns the text to itself.
            taskbarIcon.Text = Text;
            taskbarIcon.Visible = true;

            // add event to taskbar icon
            taskbarIcon.DoubleClick += (sender, e) => AppShell.ShowMainWindow();
            // A mouse-up from any button also opens the main window, so a double click opens it
            // more than once.
            taskbarIcon.MouseUp += (sender, e) => AppShell.ShowMainWindow();

            // Switching the theme raises a General category preference change, which makes the
            // light or dark icon be picked again.
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;

            UpdateIcon();
        }

        public void ShowBalloon(string title, string text, TrayIcon.BalloonIcon icon)
        {
            // The timeout is a hint; Windows shows the balloon for the user's notification time.
            taskbarIcon?.ShowBalloonTip(5000, title, text, (ToolTipIcon)icon);
        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            // The event arrives on a system thread, so the update is posted to the WPF dispatcher;
            // if there is no current application it is skipped.
            if (e.Category != UserPreferenceCategory.General) return;

            (WpfApplication.GetCurrent() as DispatcherObject)?.Dispatcher?.BeginInvoke(
                new System.Action(UpdateIcon));
        }
    }
}
