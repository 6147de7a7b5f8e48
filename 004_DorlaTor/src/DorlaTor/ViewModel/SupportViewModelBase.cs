using GalaSoft.MvvmLight;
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
using DorlaTor.Core.Vpn;
using DorlaTor.Languages;
using DorlaTor.ViewModel.DependenciesManagers;
using DorlaTor.ViewModel.ExternalModulesWrappers;
using SSOToolbox;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization.Json;
using System.Windows.Media;
using System.ComponentModel;

namespace DorlaTor.ViewModel
{
    /// <summary>
    /// Base class for support-related view models that share common functionality.
    /// </summary>
    public class SupportViewModelBase : ViewModelBase, IDisposable
    {
        private readonly IApplicationWrapper _application;
        private bool _isShaded;
        private bool _disposed = false;

        protected bool IsDisposed => _disposed;

        protected Core.FeatureFlags.IFeatureFlagService _featureFlagService;

        private readonly AppHostContracts.IAppServices _applicationServices;

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructor for support-related view models.
        /// </summary>
        /// <param name="application">Application wrapper for resource access</param>
        /// <param name="internalDependenciesManager">Internal dependencies manager for feature flags</param>
        public SupportViewModelBase(IApplicationWrapper application, InternalDependenciesManager internalDependenciesManager)
        {
            _application = application;
            _featureFlagService = internalDependenciesManager.FeatureFlagService;
            _applicationServices = internalDependenciesManager.ApplicationServices;

            // With no flag service every flag-based getter below reads false, so sections are
            // shown and the statistics page is hidden.
            if (_featureFlagService != null)
            {
                _featureFlagService.PropertyChanged += OnFeatureFlagServicePropertyChanged;
            }
            else
            {
                _logger.Error("Feature flag service is not available - all feature flags will default to disabled state which may affect UI functionality");
            }

            // A static event holds this instance alive until Dispose removes the handler.
            LanguageManager.LanguageChanged += ChangeLanguage;
            InitializeSupportProperties();
        }

        /// <summary>
        /// Change the language of the app.
        /// </summary>
        /// <param name="cultureCode">The culture code of the selected language.</param>
        public void ChangeLanguage(string cultureCode)
        {
            // Resets the thread culture before raising, so bindings that re-read the Resources
            // strings get the new language.
            LanguageManager.SetThreadCulture(cultureCode);

            // Every text property bound to a resource string needs a notification here, or it
            // keeps the old language until the view reloads.
            RaisePropertyChanged(nameof(LiveChatText));
            RaisePropertyChanged(nameof(SendLogsText));
            RaisePropertyChanged(nameof(SendLogsHeaderText));

            RaisePropertyChanged(nameof(SupportScreen_ResetAgent));
            RaisePropertyChanged(nameof(SupportScreen_Title));
            RaisePropertyChanged(nameof(SupportScreen_UserGuides_Header));
            RaisePropertyChanged(nameof(SupportScreen_UserGuides_Body));
            RaisePropertyChanged(nameof(SupportScreen_LiveChat_Header));
        }

        /// <summary> 
        /// Gets the string representation of the reset agent text.
        /// </summary>
        public string SupportScreen_ResetAgent => Resources.SupportScreen_ResetAgent;

        /// <summary>
        /// Gets the string representation of the support screen title.
        /// </summary>
        public string SupportScreen_Title => Resources.SupportScreen_Title;

        /// <summary>
        /// Gets the string representation of the user guides header.
        /// </summary>
        public string SupportScreen_UserGuides_Header => Resources.SupportScreen_UserGuides_Header;

        /// <summary>
        /// Gets the string representation of the user guides body.
        /// </summary>
        public string SupportScreen_UserGuides_Body => Resources.SupportScreen_UserGuides_Body;

        /// <summary>
        /// Gets the string representation of the live chat header.
        /// </summary>
        public string SupportScreen_LiveChat_Header => Resources.SupportScreen_LiveChat_Header;

        /// <summary>
        /// Handles feature flag changes from the feature flag service.
        /// </summary>
        /// <param name="sender">The feature flag service.</param>
        /// <param name="e">Event arguments containing the changed property name.</param>
        protected virtual void OnFeatureFlagServicePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The service may still raise between Dispose starting and the handler being removed,
            // so late events are ignored.
            if (_disposed)
                return;

            if (e.PropertyName == nameof(Core.FeatureFlags.IFeatureFlagService.HideUserGuideSupport))
            {
                RaisePropertyChanged(nameof(HideUserGuideSupport));
            }

            if (e.PropertyName == nameof(Core.FeatureFlags.IFeatureFlagService.HideLiveChatSupport))
            {
                RaisePropertyChanged(nameof(HideLiveChatSupport));
                // HideLiveChatCombined depends on this flag too, so both are raised.
                RaisePropertyChanged(nameof(HideLiveChatCombined));
            }

            if (e.PropertyName == nameof(Core.FeatureFlags.IFeatureFlagService.HidePhoneNumberSupport))
            {
                RaisePropertyChanged(nameof(HidePhoneNumberSupport));
            }

            if (e.PropertyName == nameof(Core.FeatureFlags.IFeatureFlagService.StatisticsPageEnabled))
            {
                RaisePropertyChanged(nameof(StatisticsPageVisible));

                // If stats page was disabled, notify derived classes
                if (!StatisticsPageVisible)
                {
                    OnStatisticsPageHidden();
                }
            }
        }

        /// <summary>
        /// Called when the statistics page is hidden by a runtime feature flag change.
        /// </summary>
        protected virtual void OnStatisticsPageHidden()
        {
            // Override in derived classes to handle navigation
        }

        /// <summary>
        /// Gets the collect logs image from the application resources.
        /// </summary>
        public ImageSource LogsCollectionImage
        {
            get
            {
                // A missing application wrapper or a disposed instance gives no image instead of
                // an exception.
                if (_disposed || _application == null)
                    return null;
                return GetImage("Support_CollectLogsImageNew");
            }
        }

        /// <summary>
        /// Gets the user guides image from the application resources.
        /// </summary>
        public ImageSource UserGuidesImage
        {
            get
            {
                if (_disposed || _application == null)
                    return null;
                return GetImage("Support_UserGuidesImageNew");
            }
        }

        /// <summary>
        /// Gets the live chat image from the application resources.
        /// </summary>
        public ImageSource LiveChatImage
        {
            get
            {
                if (_disposed || _application == null)
                    return null;
                return GetImage("Support_LiveChatImageNew");
            }
        }

        /// <summary>
        /// Raises change notifications for the support properties.
        /// </summary>
        private void InitializeSupportProperties()
        {
            // Raised in the constructor, which usually runs before any view has subscribed.
            if (_disposed || _application == null)
                return;

            // Raise property changed for resource-based properties
            RaisePropertyChanged(nameof(LogsCollectionImage));
            RaisePropertyChanged(nameof(UserGuidesImage));
            RaisePropertyChanged(nameof(LiveChatImage));
            RaisePropertyChanged(nameof(LiveChatText));
            RaisePropertyChanged(nameof(SendLogsText));
            RaisePropertyChanged(nameof(SendLogsHeaderText));
        }

        /// <summary> 
        /// Gets the localized string for the value.
        /// </summary>
        public string GetLocalizedString(string value)
        {
            // Null passes through unchanged; anything else goes through the language manager.
            if (value != null)
            {
                value = LanguageManager.GetLocalizedString(value);
            }
            return value;
        }

        /// <summary> 
        /// Gets the string representation of the help desk live chat text.
        /// </summary>
        public string LiveChatText
        {
            get { return Resources.Support_NewSupportChat_Text; }
        }

        /// <summary> 
        /// Gets the string representation of the diagnostic log text.
        /// </summary>
        public string SendLogsText
        {
            get { return Resources.Support_NewCollectLogs_Text; }
        }

        /// <summary> 
        /// Gets the string representation of the log collection header text.
        /// </summary>
        public string SendLogsHeaderText
        {
            get { return Resources.Support_NewCollectLogs_HeaderText; }
        }

        /// <summary>
        /// Gets a value indicating whether the user guide support section should be hidden.
        /// </summary>
        public bool HideUserGuideSupport
        {
            // Hidden if either the feature flag or the server config asks for it; a missing
            // service or config counts as not hidden.
            get { return _featureFlagService?.HideUserGuideSupport == true || WebApi.AppConfig?.HideKnowledgeBase == true; }
        }

        /// <summary>
        /// Gets a value indicating whether the phone number support section should be hidden.
        /// </summary> 
        public bool HidePhoneNumberSupport
        {
            get { return _featureFlagService?.HidePhoneNumberSupport == true || WebApi.AppConfig?.HideSupportPhones == true; }
        }

        /// <summary>
        /// Gets a value indicating whether the live chat support section should be hidden.
        /// </summary>  
        public bool HideLiveChatSupport
        {
            // Uses only the feature flag; HideLiveChatCombined adds the server setting.
            get { return _featureFlagService?.HideLiveChatSupport == true; }
        }

        /// <summary>
        /// Gets a value indicating whether the live chat support section should be hidden based on the app configuration and the feature flag.
        /// </summary>  
        public bool HideLiveChatCombined
        { 
            get { return WebApi.AppConfig?.HideLiveChatUrl == true || HideLiveChatSupport; }
        }

        /// <summary>
        /// Gets a value indicating whether the network statistics page should be visible.
        /// </summary>
        public bool StatisticsPageVisible
        {
            // Off by default: the page appears only when the service exists and the flag is true.
            get { return _featureFlagService?.StatisticsPageEnabled == true; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the view is shaded.
        /// </summary>
        public bool IsShaded
        {
            get { return _isShaded; }
            set
            {
                if (_isShaded == value) return;
                _isShaded = value;
                RaisePropertyChanged(nameof(IsShaded));
            }
        }

    
        private ImageSource GetImage(string resourceKey)
        {
            if (_disposed || _application == null)
                return null;

            // A null or empty key is a caller error and throws, but only after the disposed check
            // has passed.
            if (string.IsNullOrEmpty(resourceKey))
                throw new ArgumentNullException(nameof(resourceKey));

            // A resource that is missing or of another type gives null.
            return _application.GetResource(resourceKey) as ImageSource;
        }

        /// <summary>
        /// Properly dispose of IDisposable resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose method for proper resource cleanup
        /// </summary>
        /// <param name="disposing">True if disposing managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Unsubscribing happens once; a second call does nothing. There is no finalizer-path
            // work.
            if (!_disposed && disposing)
            {
                if (_featureFlagService != null)
                {
                    _featureFlagService.PropertyChanged -= OnFeatureFlagServicePropertyChanged;
                }
                // Needed to drop the static event's reference to this instance.
                LanguageManager.LanguageChanged -= ChangeLanguage;
                _disposed = true;
            }
        }
    }
}
