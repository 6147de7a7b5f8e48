// Joins the scrambled namespaces: every namespace that a file of the repository declares or imports.
// Kept sorted; one line in each list per namespace (see README.md, "Build and test").
global using ARecordTypes;
global using Accounts;
global using Ace;
global using AdapterConfiguration;
global using AdapterEndpoints;
global using AdapterStates;
global using AeDebugRegistry;
global using Agent.Configuration;
global using Agent.EndpointPolicy;
global using Agent.EventMessages;
global using Agent.Host;
global using Agent.PageConfiguration;
global using Agent.TunnelingConfiguration;
global using AgentCli;
global using AgentCommands;
global using AgentConfiguration;
global using AgentEnvironment;
global using AgentEvents;
global using AgentEvents.Publishing;
global using AgentShutdown;
global using AgentStartup;
global using AgentUpdates;
global using AgentsRpc;
global using AirplaneModeChecks;
global using Allowlist;
global using AlveDor;
global using AlveDorHost;
global using Analytics;
global using Antivirus;
global using AntivirusEngineModel;
global using ApiErrors;
global using ApiResponses;
global using App.AssemblyAttributes;
global using App.Cleanup;
global using App.Cli;
global using App.ComCallbacks;
global using App.ComInterop;
global using App.Config.CsrSubject;
global using App.Config.Extras;
global using App.Config.Features;
global using App.Config.License;
global using App.Config.Logging;
global using App.Config.Proxy;
global using App.Config.Templates;
global using App.Configuration;
global using App.Connectivity.Decisions;
global using App.Connectivity.Health;
global using App.ConnectivityEvents;
global using App.Contracts;
global using App.Conversion;
global using App.Converters;
global using App.DependencyInjection;
global using App.Diagnostics;
global using App.DnsRedirection;
global using App.Dpc.Events;
global using App.Environments;
global using App.Events.ChannelState;
global using App.Exceptions;
global using App.Exceptions.Notices;
global using App.Exceptions.Wrappers;
global using App.FieldBehaviors;
global using App.FileListing;
global using App.Files;
global using App.Formatting;
global using App.Hardware;
global using App.Identity;
global using App.ImageLoading;
global using App.Imaging;
global using App.Ipc;
global using App.Ipc.Contracts;
global using App.Launching;
global using App.Layouts;
global using App.Locations;
global using App.Logging;
global using App.Login;
global using App.Lookup;
global using App.Model;
global using App.Native.Marshalling;
global using App.NetworkEvents;
global using App.PipeProxies;
global using App.PreLogin;
global using App.Processing;
global using App.ProductInfo;
global using App.Protocols;
global using App.Readiness;
global using App.Rebranding;
global using App.Reporting;
global using App.ServiceState;
global using App.Services;
global using App.Sessions;
global using App.Settings;
global using App.Shell;
global using App.ShellInterop;
global using App.SilentSso;
global using App.Sso;
global using App.Sso.Contracts;
global using App.Staging;
global using App.Startup;
global using App.Statistics;
global using App.Support;
global using App.Swg.Module;
global using App.Swg.Routing;
global using App.TrustedNetworks;
global using App.Tunnel;
global using App.Uninstall;
global using App.Unions;
global using App.UpdateInfo;
global using App.Updates;
global using App.UserProfiles;
global using App.Validation;
global using App.Verification;
global using App.WireGuard;
global using AppArguments;
global using AppFileManager;
global using AppHostContracts;
global using AppLifecycle;
global using AppSettingsNamespace;
global using AppUpdate;
global using ApplyResults;
global using ArchiveCore;
global using ArpLookup;
global using AsciiStreamReader;
global using AssemblyAttributes;
global using AsyncBuilders;
global using AsyncComControl;
global using AsyncComService;
global using AsyncOperationArgs;
global using AsyncOperations;
global using AsyncResults;
global using AsyncValueCells;
global using AsyncWorkflow;
global using Auth0.Api;
global using Auth0.Clients;
global using Auth0.Connections;
global using Auth0.Connections.AzureAd;
global using Auth0.Connections.Database;
global using Auth0.Connections.Okta;
global using Auth0.DeviceFlow;
global using Auth0.Scim;
global using Auth0.Tenants;
global using Auth0.Tokens;
global using Authentication;
global using Authorization.Callbacks;
global using AuthorizationCallbacks;
global using AuthorizationFlow;
global using AutoLogout;
global using AutoUpdate;
global using BatchProcessing;
global using BiEventModels;
global using BiEvents;
global using BiServices;
global using BitFlags;
global using BoolConverters;
global using BrowserLauncher;
global using BrowserLinks;
global using BuildConstants;
global using BundleQueries;
global using CNameRecords;
global using CacheIpc;
global using CallbackProxies;
global using Callbacks;
global using CaptivePortalModel;
global using CategoryResolution;
global using CategoryService;
global using CertificateRequest;
global using CertificateRequests;
global using CertificateStore;
global using CertificateStoreTools;
global using CertificateValidation;
global using ChangeNotification;
global using ChannelClients;
global using ChannelInfo;
global using ChannelManagement;
global using ChannelServices;
global using ChannelStates;
global using Channels.Base;
global using Channels.Default;
global using Channels.Extended;
global using Channels.Fallback;
global using Channels.Pending;
global using Channels.Transitions;
global using Checkpoint.VPN.CrossSolution.Helpers;
global using ChinaConnectivityContracts;
global using ChinaDetection;
global using ChinaDetectionCache;
global using ChinaDetectionContracts;
global using ChinaGeo;
global using ChinaGeoDetection;
global using ChinaLicenseGating;
global using ChinaLicenseStates;
global using ChinaLicensing;
global using ChinaLocation;
global using ChinaNetworkMonitoring;
global using ChinaProbe;
global using ChinaProbe.Endpoints;
global using ChinaProbe.Firewall;
global using ChinaProbe.Results;
global using ChinaProbe.Routing;
global using ChinaProbe.State;
global using ChinaProbeRouting;
global using ClearSettings.DataAccess;
global using ClientKeys;
global using ClientProcess;
global using ClientStartup;
global using ClientUi;
global using Clock;
global using Com.EVBEZO.Ixrilia.Firefly.Events;
global using Com.EVBEZO.Yarkon.Agent.Common;
global using Com.EVBEZO.Yarkon.Agent.Events;
global using Com.EVBEZO.Yarkon.Agent.Events.Security.Events;
global using Com.EVBEZO.Yarkon.Agent.Health;
global using Com.EVBEZO.Yarkon.Common;
global using Com.EVBEZO.Yarkon.Firefly.Common;
global using Com.EVBEZO.Yarkon.Firefly.Events;
global using ComAdapterInterop;
global using ComAutomation.Sinks;
global using ComBridge.Handlers;
global using ComBufferInterop;
global using ComCallbackInterop;
global using ComCallbacks;
global using ComConnectionPoints;
global using ComEndpoints;
global using ComEventSinkInterop;
global using ComEventSinks;
global using ComInterop;
global using ComLegacyBridge;
global using ComLogging;
global using ComMessaging;
global using ComModels;
global using ComOperationHosts;
global using ComOperations;
global using ComServiceHosts;
global using ComSessions;
global using ComStatusOperations;
global using ComStopHosts;
global using ComStringBridge;
global using CommandBehaviors;
global using CommandLine;
global using CommandLineApp;
global using CommandLineApp.Agent;
global using CommandLineApp.EnvironmentInfo;
global using CommandLineApp.Help;
global using CommandLineApp.Network;
global using CommandLineApp.Output;
global using CommandLineParsing;
global using CommandResults;
global using Common;
global using ComparisonFilters;
global using CompletionBuilders;
global using CompletionCallbacks;
global using CompletionSignals;
global using CompletionWaiters;
global using ConfigAccess;
global using ConfigIpc;
global using ConfigManagerApi;
global using ConfigManagerApi.Constants;
global using ConfigManagerApi.Consumer;
global using ConfigManagerApi.Helpers;
global using ConfigManagerApi.Identity;
global using ConfigManagerApi.Interfaces.Consumer;
global using ConfigManagerApi.Interfaces.Library;
global using ConfigManagerApi.Interfaces.Subscription;
global using ConfigManagerApi.Internal;
global using ConfigManagerApi.Internal.Constants;
global using ConfigManagerApi.Interop;
global using ConfigManagerApi.KeyValue;
global using ConfigManagerApi.Model;
global using ConfigManagerApi.Subscription;
global using Configuration;
global using ConfigurationExport;
global using ConfigurationImporter;
global using ConnectResults;
global using ConnectionCredentials;
global using ConnectionDecision;
global using ConnectionDecisions;
global using ConnectionErrors;
global using ConnectionModels;
global using ConnectionParameters;
global using ConnectionSettingsModel;
global using ConnectionStateModels;
global using ConnectionStatistics;
global using ConnectionThrottling;
global using ConnectionTiming;
global using ConnectivityHealth;
global using ConnectivityMonitoring;
global using ConnectivityObservers;
global using ConnectivityProbes;
global using ConsoleOutput;
global using Contracts;
global using Control;
global using ControllerWatchdog;
global using Controls;
global using Costura;
global using Cphsmon.Api;
global using Cphsmon.Api.Constants;
global using Cphsmon.Api.Enums;
global using Cphsmon.Api.Model;
global using CredentialChecks;
global using Crypto.KeyAccess;
global using CryptoProcessingService;
global using CsrConfig;
global using CsrParametersModel;
global using CsrSettingsModel;
global using CustomControls;
global using DataMessages;
global using DebugSettingsModel;
global using Dependencies;
global using DependencyInjectionExtensions;
global using DetectionCacheResults;
global using DeviceAuth;
global using DeviceAuthorization;
global using DeviceContextHost;
global using DeviceContracts;
global using DeviceFlowErrors;
global using DeviceFlowStates;
global using DeviceIdentity;
global using DeviceService;
global using DeviceSessionManagement;
global using DeviceSessionState;
global using DeviceSessions;
global using DeviceState;
global using Dhcp;
global using DhcpExceptions;
global using DhcpFiltering;
global using DhcpOptionLists;
global using DhcpOptions;
global using DhcpPacket;
global using DhcpRouteCleanup;
global using DhcpRouteMonitoring;
global using DhcpSignals;
global using Diagnostics;
global using Diagnostics.Collection;
global using Diagnostics.Writers;
global using DiagnosticsBase;
global using DiagnosticsCollection;
global using DiagnosticsLogs;
global using DiagnosticsSection;
global using DirectoryModels;
global using DirectorySettings;
global using DisconnectedStates;
global using Dispatching;
global using Dns.Rules;
global using DnsCache;
global using DnsDiagnostics;
global using DnsFormatting;
global using DnsInterop;
global using DnsLeakFix;
global using DnsLogging;
global using DnsMessaging;
global using DnsNames;
global using DnsPolicy;
global using DnsProbes;
global using DnsQuestions;
global using DnsRecordModel;
global using DnsRecordTypes;
global using DnsRecords;
global using DnsRedirection;
global using DnsReplaceRules;
global using DnsResolution;
global using DnsRewrite;
global using DnsStatusCodes;
global using DnsWire;
global using DorlaTor;
global using DorlaTor.Adorners;
global using DorlaTor.Advanced.Constants;
global using DorlaTor.Agent.Analytics;
global using DorlaTor.AppGlobalServices;
global using DorlaTor.Bridges.DataModels;
global using DorlaTor.Common.Model;
global using DorlaTor.Connectivity;
global using DorlaTor.Contracts;
global using DorlaTor.Controls;
global using DorlaTor.Converters;
global using DorlaTor.Core;
global using DorlaTor.Core.API;
global using DorlaTor.Core.Abstract;
global using DorlaTor.Core.Abstract.AbstractClass;
global using DorlaTor.Core.Api.Models;
global using DorlaTor.Core.AppInfo.Model;
global using DorlaTor.Core.AppInfo.Model.Abstract;
global using DorlaTor.Core.Arp;
global using DorlaTor.Core.Auth;
global using DorlaTor.Core.Authentication;
global using DorlaTor.Core.Billing;
global using DorlaTor.Core.BindingVariablesProviders;
global using DorlaTor.Core.CMServices;
global using DorlaTor.Core.CircuitBreaker;
global using DorlaTor.Core.ClientLogsCollection;
global using DorlaTor.Core.Commands.Models;
global using DorlaTor.Core.Commands.MultiProtocolCommands;
global using DorlaTor.Core.Common;
global using DorlaTor.Core.Common.Helpers;
global using DorlaTor.Core.CommonClientCode.ViewModel;
global using DorlaTor.Core.Config;
global using DorlaTor.Core.Configuration;
global using DorlaTor.Core.ConfigurationCM;
global using DorlaTor.Core.Configurations;
global using DorlaTor.Core.Connectivity;
global using DorlaTor.Core.Connectivity.Probes;
global using DorlaTor.Core.Context;
global using DorlaTor.Core.Cooldown;
global using DorlaTor.Core.CrossFramework.EqualityComparer;
global using DorlaTor.Core.CrossSolution;
global using DorlaTor.Core.CrossSolutionEvents;
global using DorlaTor.Core.CrossSolutionEvents.Model.Events.Kernel;
global using DorlaTor.Core.DNSInfo;
global using DorlaTor.Core.DeviceAuth;
global using DorlaTor.Core.Diagnostics;
global using DorlaTor.Core.Diagnostics.Enums;
global using DorlaTor.Core.DllLoader;
global using DorlaTor.Core.DomainHandlers;
global using DorlaTor.Core.EnrichmentNS;
global using DorlaTor.Core.EventReporter;
global using DorlaTor.Core.EventReporters;
global using DorlaTor.Core.EventReporters.Reporters;
global using DorlaTor.Core.Events;
global using DorlaTor.Core.Extensions;
global using DorlaTor.Core.FeatureFlags;
global using DorlaTor.Core.FileUtilities;
global using DorlaTor.Core.Forticlient;
global using DorlaTor.Core.Fwo;
global using DorlaTor.Core.Fwo.Serializables;
global using DorlaTor.Core.HW;
global using DorlaTor.Core.Helpers;
global using DorlaTor.Core.Http;
global using DorlaTor.Core.Http.Client;
global using DorlaTor.Core.Ichi;
global using DorlaTor.Core.IdentityAssertion;
global using DorlaTor.Core.IdentityCM;
global using DorlaTor.Core.IdleMonitoring;
global using DorlaTor.Core.Implementations;
global using DorlaTor.Core.InterProcCommunication;
global using DorlaTor.Core.InterProcessCommunication;
global using DorlaTor.Core.Interfaces;
global using DorlaTor.Core.Ipc;
global using DorlaTor.Core.Ipc.Client;
global using DorlaTor.Core.Ipc.Interfaces;
global using DorlaTor.Core.Ipc.Model;
global using DorlaTor.Core.Ipc.Model.Profile;
global using DorlaTor.Core.Ipc.Model.Wifi;
global using DorlaTor.Core.Ipc.Models;
global using DorlaTor.Core.Ipc.Server;
global using DorlaTor.Core.Ipc.Service;
global using DorlaTor.Core.KeyValueCM;
global using DorlaTor.Core.Log;
global using DorlaTor.Core.Logging;
global using DorlaTor.Core.Management;
global using DorlaTor.Core.Misc;
global using DorlaTor.Core.Misc.CommandLine;
global using DorlaTor.Core.Misc.Dns;
global using DorlaTor.Core.Models;
global using DorlaTor.Core.Models.Auth;
global using DorlaTor.Core.Models.Authentication;
global using DorlaTor.Core.Models.Connection;
global using DorlaTor.Core.Models.Sdp;
global using DorlaTor.Core.Models.Sso;
global using DorlaTor.Core.Modules.ProcessPID;
global using DorlaTor.Core.NRPT;
global using DorlaTor.Core.NamedPipesIpc;
global using DorlaTor.Core.NamedPipesIpc.Proxies;
global using DorlaTor.Core.NamedPipesIpc.Responses;
global using DorlaTor.Core.Native.Power;
global using DorlaTor.Core.Native.Services;
global using DorlaTor.Core.Native.WindowsService;
global using DorlaTor.Core.Network;
global using DorlaTor.Core.Network.Adapter;
global using DorlaTor.Core.Network.Lib;
global using DorlaTor.Core.Notifications;
global using DorlaTor.Core.Osquery;
global using DorlaTor.Core.Packages;
global using DorlaTor.Core.Paths;
global using DorlaTor.Core.Persistence;
global using DorlaTor.Core.Pia;
global using DorlaTor.Core.PrlDebug;
global using DorlaTor.Core.ProfileManager;
global using DorlaTor.Core.ProfileManager.Abstract;
global using DorlaTor.Core.ProfileManager.Model;
global using DorlaTor.Core.Properties;
global using DorlaTor.Core.Proto.SpeedTestService;
global using DorlaTor.Core.PwdSpecific;
global using DorlaTor.Core.Resources;
global using DorlaTor.Core.SSO;
global using DorlaTor.Core.Sdp;
global using DorlaTor.Core.Sdp.Models;
global using DorlaTor.Core.Sdp.Services;
global using DorlaTor.Core.Sdp.Services.Patterns;
global using DorlaTor.Core.SdpValidatorApi;
global using DorlaTor.Core.Security;
global using DorlaTor.Core.Security.Certificate.Manager;
global using DorlaTor.Core.Security.Certificate.Store;
global using DorlaTor.Core.Security.Enums;
global using DorlaTor.Core.Security.Mac;
global using DorlaTor.Core.Server;
global using DorlaTor.Core.Servers;
global using DorlaTor.Core.Services;
global using DorlaTor.Core.Services.Abstract;
global using DorlaTor.Core.Services.Authentication;
global using DorlaTor.Core.Settings;
global using DorlaTor.Core.Snowplow;
global using DorlaTor.Core.Speed;
global using DorlaTor.Core.Sso;
global using DorlaTor.Core.StateMachine;
global using DorlaTor.Core.Storage;
global using DorlaTor.Core.SupportTools;
global using DorlaTor.Core.SwgAlwaysOn;
global using DorlaTor.Core.SwgAlwaysOn.Exceptions;
global using DorlaTor.Core.SwgAlwaysOnCache;
global using DorlaTor.Core.Trigger;
global using DorlaTor.Core.TrustedWifi;
global using DorlaTor.Core.Updater;
global using DorlaTor.Core.Validations;
global using DorlaTor.Core.Validations.FeatureValidation;
global using DorlaTor.Core.Varutils;
global using DorlaTor.Core.Vpn;
global using DorlaTor.Core.Vpn.Abstract;
global using DorlaTor.Core.Vpn.Contract;
global using DorlaTor.Core.VpnCore;
global using DorlaTor.Core.VpnCore.VpnConnection;
global using DorlaTor.Core.VpnCore.VpnConnection.Types;
global using DorlaTor.Core.WFPBypassRouteProvider;
global using DorlaTor.Core.WLANAuthManager;
global using DorlaTor.Core.WMI;
global using DorlaTor.Core.WebApiEntities;
global using DorlaTor.Core.WebApiForSmb;
global using DorlaTor.Core.WebApiForSmb.AppSync;
global using DorlaTor.Core.WebApiForSmb.Auth0;
global using DorlaTor.Core.WebApiForSmb.Auth0.SilentSso;
global using DorlaTor.Core.WebApiForSmb.EndpointProtection;
global using DorlaTor.Core.WebApiInterface;
global using DorlaTor.Core.WebApiInterface.Appium;
global using DorlaTor.Core.WebApiInterface.Object;
global using DorlaTor.Core.WfpModuleApi;
global using DorlaTor.Core.Win32.IpHelpers;
global using DorlaTor.Core.WindowsServiceUtils;
global using DorlaTor.Core.Wpf;
global using DorlaTor.Device;
global using DorlaTor.EncryptionDll;
global using DorlaTor.Enums;
global using DorlaTor.Flavors.Service.China;
global using DorlaTor.HardwareChecks;
global using DorlaTor.Helpers;
global using DorlaTor.Host;
global using DorlaTor.Http;
global using DorlaTor.ImageConversion;
global using DorlaTor.ImageLoading;
global using DorlaTor.Imaging;
global using DorlaTor.Ipc.ClientBridge;
global using DorlaTor.Languages;
global using DorlaTor.LocalizedGroups;
global using DorlaTor.Messages;
global using DorlaTor.Misc;
global using DorlaTor.NavigationExtensions;
global using DorlaTor.Networking;
global using DorlaTor.Service;
global using DorlaTor.Service.API.InterServices;
global using DorlaTor.Service.ApplicationControl;
global using DorlaTor.Service.Authentication.Sso;
global using DorlaTor.Service.Core;
global using DorlaTor.Service.CoreApi;
global using DorlaTor.Service.DNS;
global using DorlaTor.Service.DPCService;
global using DorlaTor.Service.DPCService.consts;
global using DorlaTor.Service.Languages;
global using DorlaTor.Service.NetFilterHelpers;
global using DorlaTor.Service.NetworkFiltering;
global using DorlaTor.Service.PreLogonAccess.IPC.api.model;
global using DorlaTor.Service.Properties;
global using DorlaTor.Service.Security;
global using DorlaTor.Service.SplitTunnel;
global using DorlaTor.Service.Update;
global using DorlaTor.Service.Utils;
global using DorlaTor.Service.WireGuard;
global using DorlaTor.ServiceStartup;
global using DorlaTor.SingleInstance;
global using DorlaTor.SkinManagement;
global using DorlaTor.StyleExtensions;
global using DorlaTor.SysTray.Model;
global using DorlaTor.Taskbar;
global using DorlaTor.TaskbarIconExtensions;
global using DorlaTor.Telemetry;
global using DorlaTor.Toast;
global using DorlaTor.Toast.Enums;
global using DorlaTor.Toast.Interfaces;
global using DorlaTor.Toast.Model;
global using DorlaTor.TrustedNetworks.Contracts;
global using DorlaTor.Uninstall;
global using DorlaTor.Update;
global using DorlaTor.Updater.Components;
global using DorlaTor.Utility;
global using DorlaTor.ViewModel;
global using DorlaTor.ViewModel.Abstraction;
global using DorlaTor.ViewModel.DependenciesManagers;
global using DorlaTor.ViewModel.ExternalModulesWrappers;
global using DorlaTor.ViewModel.Mock;
global using DorlaTor.ViewModel.Wrappers;
global using DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers;
global using DorlaTor.ViewModel.Wrappers.StaticModulesWrappers;
global using DorlaTor.ViewModels;
global using DorlaTor.Views;
global using DorlaTor.Views.Helpers;
global using DorlaTor.Views.LoginPageControls;
global using DorlaTor.Views.MainPageControls;
global using DorlaTor.Views.MainPageControls.TabHomeScreen;
global using DorlaTor.Views.MainPageControls.TabNetworksScreen;
global using DorlaTor.Views.MainPageControls.TabNetworksScreen.Filtering;
global using DorlaTor.Views.MainPageControls.TabSettingsScreen.SettingsNetwork;
global using DorlaTor.Views.MainPageControls.TabSupportScreen;
global using DorlaTor.Views.MainPageControls.TabSupportScreen.Details;
global using DorlaTor.Views.Misc;
global using DorlaTor.Views.Misc.ConnFeedbackStars;
global using DorlaTor.Views.OnboardingPageControls;
global using DorlaTor.Views.QuickAccess;
global using DorlaTor.WindowLayout;
global using DorlaTor.WpfExtensions;
global using Downgrade;
global using DowngradeBoot;
global using DowngradeFiles;
global using DowngradeRestore;
global using DowngradeStatePaths;
global using DownloadProgress;
global using DownloadQueue;
global using DpcAnalytics;
global using DpcClient;
global using DpcCommands;
global using DpcCompliance;
global using DpcConsumerContracts;
global using DpcConsumers;
global using DpcErrorReporting;
global using DpcEventModels;
global using DpcEventRouting;
global using DpcEventSinks;
global using DpcEvents;
global using DpcInformer;
global using DpcInterop;
global using DpcInterop.NativeDelegates;
global using DpcInteropV2;
global using DpcManagement;
global using DpcMessages;
global using DpcModels;
global using DpcNotices;
global using DpcOsqueryChecks;
global using DpcReporting;
global using DpcResultHandling;
global using DpcResultModels;
global using DpcResults;
global using DpcSecurity;
global using DpcSecurityCheck;
global using DpcSecurityChecks;
global using DpcStateChanges;
global using DpcStatus;
global using EndpointConfiguration;
global using EndpointDetection;
global using EndpointDetectionStatuses;
global using EndpointSources;
global using Endpoints;
global using EngineConfiguration;
global using EngineTypes;
global using Enums;
global using EnvironmentCommands;
global using EnvironmentModels;
global using EnvironmentSwitching;
global using EnvironmentUpdates;
global using ErrorCodeEncoding;
global using ErrorReporting;
global using ErrorResponseFields;
global using ErrorStates;
global using ErrorVpnConnectionMessages;
global using Errors;
global using EventHandling;
global using EventLogRecovery;
global using EventPayloads;
global using EventReporting;
global using EventReporting3;
global using EventReporting4;
global using EventSinks;
global using EventSources;
global using EventSubscriptions;
global using Events;
global using Events.DpcCallbacks;
global using Exceptions;
global using ExecutionResults;
global using Extensions;
global using ExtractionProgress;
global using Failures;
global using Feature.Toggles;
global using FeatureAttributesModel;
global using FeatureModels;
global using FeatureSettingsModel;
global using FeatureToggleService;
global using FeatureToggles;
global using FeatureTypes;
global using Features;
global using FieldBehaviorProto;
global using FileStore;
global using FileSystemAccess;
global using FileSystemAdapter;
global using FilterExceptions;
global using FilterFlags;
global using FilterRules;
global using Filtering;
global using FilteringRules;
global using Firefly;
global using FireflyBaseSettingsModel;
global using FireflyConfigModel;
global using FireflyConfiguration;
global using FireflyDataModel;
global using FireflyDefaults;
global using FireflyEngine;
global using FireflyEvents;
global using FireflyFlagsConfiguration;
global using FireflyIntegration;
global using FireflyLibrary;
global using FireflyLibraryModel;
global using FireflyModules;
global using FireflyPayloadModel;
global using FireflyProfiles;
global using FireflyRemovalModel;
global using FireflyRequestModel;
global using FireflySettingsModel;
global using FireflyUrlFiltering;
global using FirefoxSettings;
global using Firewall;
global using FirewallConfigModels;
global using FirewallDestinations;
global using FirewallFeatures;
global using FirewallModel;
global using FirewallModels;
global using FirewallPorts;
global using FirewallRuleFormatting;
global using FirewallRuleParsing;
global using FirewallRules;
global using FirewallScopes;
global using FlagEvaluation;
global using FlagOptions;
global using FlagSetters;
global using FlagStates;
global using Flags;
global using Flags.Provider;
global using GeneralConfiguration;
global using GeneralProfileConfiguration;
global using GeneralProfileModels;
global using Google.Api;
global using GrpcChannels;
global using HResultHelpers;
global using Handoff;
global using HardwareIdentity;
global using HealthCheckContracts;
global using HealthProbes;
global using HostFirewall;
global using HostedServices;
global using Hosting.Listeners;
global using Hosting.Sessions;
global using HttpTransport;
global using Hubs;
global using ICSharpCode.SharpZipLib.Zip;
global using IPCService;
global using Identification;
global using Identity;
global using IdentityProviderModels;
global using IdentityProviders;
global using IdleEvents;
global using IdleLogout;
global using IdleTiming;
global using Ikev2SplitTunneling;
global using ImageCaching;
global using ImageConversion;
global using ImageLoading;
global using ImageLoading2;
global using ImageToggleControls;
global using Info;
global using Injection;
global using InterfaceTable;
global using InternetProbes;
global using InternetProbing;
global using InternetStatus;
global using InternetStatusEvents;
global using InternetStatusModels;
global using IpInterfaceQueries;
global using IpRouteManagement;
global using IpRouting;
global using IpRouting.Native;
global using Ipc.ClientSession;
global using Ipc.Connectivity;
global using IpcClients;
global using IpcConfig;
global using IpcHealthChecks;
global using IpcProxies;
global using Ipv6Control;
global using Ipv6Management;
global using ItemCollections;
global using ItemStore;
global using JsonSettings;
global using JumpLists;
global using KeyValueModels;
global using KeyValueStorage;
global using KeyValueStore;
global using KillSwitch;
global using LanBlocking;
global using LanIsolation;
global using LanMonitoring;
global using Launcher;
global using LegacyComInterop;
global using LengthPrefixed;
global using Lifecycle;
global using Listing.Providers;
global using LiveMeasurementParsing;
global using LogCollection;
global using LogConfiguration;
global using LogFormatting;
global using LogLevels;
global using LogOptionsConfiguration;
global using Logging;
global using LoggingBase;
global using LoggingBridge;
global using LoggingSettings;
global using Login.Service;
global using Login.Streaming;
global using LoginServices;
global using LogsCollection;
global using Lookup;
global using Machines;
global using MagicOnion;
global using MagicOnion.Server;
global using MagicOnion.Server.Hubs;
global using MainWindowPlacement;
global using MalwareProtection;
global using MalwareProtectionModel;
global using ManagedWifi;
global using Management;
global using MappedJournal;
global using MessageLogging;
global using MessageSources;
global using MessageUI;
global using Messages;
global using Messaging2;
global using MetadataLabels;
global using Models;
global using ModuleContracts;
global using MonitorInterop;
global using Monitoring;
global using Monitoring.Watchers;
global using MtuDetection;
global using NETWORKLIST;
global using NJsonSchema;
global using NJsonSchema.Validation;
global using NLogSinks;
global using NameAccessors;
global using NameProviders;
global using NamedItems;
global using Naming;
global using Native;
global using Native.Interop;
global using NativeComApi;
global using NativeDns;
global using NativeHeaders;
global using NativeInterop;
global using NativeIpHelper;
global using NativeLayouts;
global using NativeRouting;
global using NativeStringComInterop;
global using NativeStructs;
global using Navigation;
global using NavigationExtensions;
global using Net.Addressing;
global using Net.NetworkInfo;
global using NetCfg;
global using Netfilter;
global using Netfilter.Firewall;
global using NetfilterRepair;
global using NetfilterRules;
global using NetworkAdapterModels;
global using NetworkAdapterMonitoring;
global using NetworkAdapters;
global using NetworkAddressChecks;
global using NetworkAddresses;
global using NetworkAddressing;
global using NetworkBlocking;
global using NetworkCategories;
global using NetworkCategorySetter;
global using NetworkChangeEvents;
global using NetworkChecks;
global using NetworkCommands;
global using NetworkConfig;
global using NetworkDefaults;
global using NetworkEvents;
global using NetworkFilter;
global using NetworkFilterCache;
global using NetworkFilterFacade;
global using NetworkFilterFormatting;
global using NetworkFilterHost;
global using NetworkFilterResults;
global using NetworkFilterRules;
global using NetworkIdentityMonitoring;
global using NetworkIdentityWatch;
global using NetworkInfo;
global using NetworkInterfaces;
global using NetworkInterop;
global using NetworkList;
global using NetworkListComInterop;
global using NetworkListInterop;
global using NetworkMonitoring;
global using NetworkPolicyChecks;
global using NetworkProbes;
global using NetworkProfileConfiguration;
global using NetworkRouting;
global using NetworkServiceContracts;
global using NetworkServices;
global using NetworkStatusCodes;
global using Networking;
global using Networking.Cidr;
global using Networking.InterfaceMetrics;
global using Networking.Routes;
global using NotificationSources;
global using Notifications;
global using NotifyCache;
global using NotifySuspension;
global using Nwaaes4duTCUTFDZVtr;
global using OAuthModels;
global using OBtMCeBlAbGXMBZNGUL;
global using OGCMqoBXEVF9mldcJUF;
global using OpenVpnConnection;
global using OpenVpnConnector;
global using OpenVpnControl;
global using OpenVpnManagement;
global using OperationHostBasicInterop;
global using OperationResults;
global using Options;
global using OsqueryExecution;
global using OsqueryIpc;
global using PNTvnYaDtdvWxPuDslo;
global using PackResources;
global using PackedCodes;
global using PacketHandling;
global using PairValueModels;
global using PairValueRecords;
global using ParseFaults;
global using PayloadModels;
global using Payloads;
global using PerformanceConfiguration;
global using PingChecks;
global using PingProbes;
global using PingProbing;
global using Placeholders;
global using PlainMessages;
global using PlapActivity;
global using PlapEvents;
global using PlapIpcMessages;
global using PlapStatusHelpers;
global using Plugins;
global using Policies;
global using PolicyChecks;
global using PolicyFlagsModel;
global using PortRanges;
global using PowerNotifications;
global using PowerSuspendResume;
global using PreLogin;
global using PreLoginAgent;
global using PreLoginEvents;
global using PreLoginFlow;
global using PreLoginStates;
global using PreLoginStorage;
global using PreLoginTriggers;
global using PreLogonAuthModels;
global using PreLogonStateMachine;
global using Presentation;
global using ProactiveMonitor;
global using ProactiveMonitoring;
global using ProbeEndpoints;
global using ProbeRouteGuards;
global using ProbeRouting;
global using ProbeTlsValidation;
global using ProcessControl;
global using ProcessProtection;
global using Processing.Errors;
global using ProducerProto;
global using ProductCatalog;
global using ProductUpdates;
global using ProfileServices;
global using ProfileSettings;
global using ProfileSource;
global using ProfileSync;
global using ProfileSyncContracts;
global using Profiles;
global using Profiles.Catalog;
global using ProgressContracts;
global using PropertyChanged;
global using Protection;
global using ProtectionConfiguration;
global using ProtectionLibrary;
global using ProtectionSettingsModel;
global using ProtoHeaders;
global using ProtoRuntime;
global using ProtocolSelection;
global using ProtocolViewModels;
global using PtrRecords;
global using PublicIp;
global using PublicIpLookup;
global using PublicIpServices;
global using QNnMLiY70RaQU4k5QqF;
global using QueueContracts;
global using QuickRestartLogin;
global using RangeFilters;
global using RasVpn.Connections;
global using RateLimiting;
global using Readiness;
global using RecoveryControl;
global using Redirection;
global using RedirectionRoutes;
global using Regional.Network;
global using RegistryFiltering;
global using RegistryMigration;
global using RemoteCommands;
global using Reporting;
global using RequestCompletion;
global using Requests;
global using ResponseStreams;
global using ResultCodes;
global using ReturnCodes;
global using RouteHealth;
global using RouteHealthCheckContracts;
global using RouteHealthChecks;
global using RouteHealthContracts;
global using RouteManagement;
global using RouteProviders;
global using RouterProbes;
global using RouterStatus;
global using Routing;
global using RoutingContracts;
global using RuleExtensions;
global using RuntimeSettingsEvents;
global using SRBnsaDmQw8vjpcjvFV.zufOSADfnQH5PasdMAy;
global using SSOToolbox;
global using SWGDLL;
global using Sdp.LoginRecovery;
global using Sdp.WireGuard;
global using SdpBundles;
global using SdpChannelHandling;
global using SdpMessageCodes;
global using SdpSessionManagement;
global using SdpV2Client;
global using SdpV2Client.Abstractions;
global using SdpV2Client.ConnectErrors;
global using SdpV2Client.DisconnectErrors;
global using SdpV2Client.Events;
global using SdpV2Client.FatalErrors;
global using SdpV2Client.Firefly;
global using SdpV2Client.Notifications;
global using SdpV2Client.ReconnectErrors;
global using SdpV2Client.Reconnection;
global using SdpV2Client.References;
global using SdpV2Client.State;
global using SdpV2Client.StateData;
global using SdpV2Integration;
global using SecureWebGateway;
global using SecurityEngineCallbacks;
global using SecurityEngines;
global using SecurityQuery;
global using SelfProtectionGate;
global using ServerCertificateValidation;
global using ServerConfiguration;
global using ServerConnectivity;
global using Servers;
global using Service.AgentUpdates;
global using Service.Net.Dns;
global using ServiceAgent;
global using ServiceCallbacks;
global using ServiceClients;
global using ServiceConfiguration;
global using ServiceContracts;
global using ServiceControl;
global using ServiceControllers;
global using ServiceEvents;
global using ServiceExtensions;
global using ServiceHelpers;
global using ServiceHost;
global using ServiceHost.Startup;
global using ServiceHostApp;
global using ServiceIpIdentityModel.Model;
global using ServiceLauncher;
global using ServiceLifecycle;
global using ServiceLifetime;
global using ServiceModels;
global using ServiceMonitoring;
global using ServiceMonitors;
global using ServiceOptionModels;
global using ServiceResults;
global using ServiceRunner;
global using ServiceShutdown;
global using ServiceStartupFix;
global using ServiceStartupFixes;
global using Services.Authentication;
global using Services2;
global using SessionChange;
global using SessionCommands;
global using SessionControl;
global using SessionEvents;
global using SessionExpiry;
global using SessionHandlers;
global using SessionModels;
global using SessionNotifications;
global using SessionRecovery;
global using SessionRenewal;
global using SessionServices;
global using SessionTimers;
global using SessionTracking;
global using Sessions;
global using Sessions.Context;
global using Sessions.Notifications;
global using SettingMerging;
global using Settings;
global using SettingsBaseModel;
global using SettingsCache;
global using SettingsStorage;
global using SetupSupervisor;
global using SharedObjects;
global using ShellIcons;
global using ShellShortcuts;
global using ShortcutReconciliation;
global using SidAccess;
global using SignInClient;
global using SilentSso;
global using SilentSsoLogin;
global using SimpleWifi;
global using SingleInstance;
global using SingleValueModels;
global using SingleValueRecords;
global using SingletonRegistration;
global using SmartNameResolutionPolicy;
global using SmartNotification;
global using SmartTunnel;
global using SnapshotReporting;
global using SnowplowReporting;
global using SoaRecords;
global using SocketEndpoints;
global using SpeedTest;
global using SpeedTest.Models;
global using SplitTunnelingConfig;
global using SplitTunnelingConfig.Formatting;
global using SplitTunnelingConfiguration;
global using SplitTunnelingControl;
global using SplitTunnelingStorage;
global using StaDispatcher;
global using StartRequestModels;
global using Startup;
global using StartupArguments;
global using StartupPolicy;
global using StateFlags;
global using StateHandlers.Base;
global using StateHandlers.Connected;
global using StateHandlers.Disconnected;
global using StateHandlers.Empty;
global using StateHandlers.Error;
global using StateHandlers.Registry;
global using StateMessages;
global using StatusCodes;
global using StatusFlagsModel;
global using Storage;
global using StoragePaths;
global using StringEnumeration;
global using StuckConnecting;
global using StuckConnectingContracts;
global using StuckConnectingDetection;
global using StuckConnectingHealthCheckContracts;
global using StuckConnectingHealthChecks;
global using Styling;
global using Support.Logs;
global using SupportBranding;
global using SuspendResume;
global using SwgAgent;
global using SwgAlwaysOn;
global using SwgAlwaysOn.Tunnel;
global using SwgCallbacks;
global using SwgCertificateCleanup;
global using SwgClient;
global using SwgCloudUnit;
global using SwgConfiguration;
global using SwgConnectionSetup;
global using SwgEngine;
global using SwgEnums;
global using SwgErrors;
global using SwgEventHandling;
global using SwgHosting;
global using SwgIntegration;
global using SwgInterop;
global using SwgNative;
global using SwgNativeFlagsModel;
global using SwgNativeFlagsPersistence;
global using SwgNativeFlagsSync;
global using SwgReporting;
global using SwgSecurity;
global using SwgSettings;
global using SwgStartup;
global using SwitchCases;
global using SwitchConverters;
global using SyncClient;
global using Systems.SDP_V2.Api;
global using Taskbar;
global using TcpConnect;
global using TcpConnectors;
global using Telemetry.Envelopes;
global using Telemetry.Parsing;
global using Telemetry.Reporting;
global using TenantInfoManagement;
global using TenantInfoModels;
global using TenantWorkspace;
global using TestCommands;
global using TextConverters;
global using ThreadSafeFlags;
global using Threading;
global using TickTiming;
global using Timeouts.Provider;
global using Timers;
global using Timing;
global using TitledMessages;
global using TlsConfiguration;
global using ToggleModels;
global using ToggleStates;
global using Topshelf;
global using Topshelf.HostConfigurators;
global using Topshelf.Runtime;
global using TrafficStatistics;
global using TrayContracts;
global using TrayIcon;
global using TriggerActions;
global using TripleValueModels;
global using TripleValueRecords;
global using TroubleshootingSwitches;
global using TrustedNetworkEvents;
global using TrustedNetworks;
global using TrustedServers;
global using TrustedWiredNetworks;
global using Tunnel.HostControl;
global using TunnelCallbacks;
global using TunnelContracts;
global using TunnelControl;
global using TunnelEndpoints;
global using TunnelErrors;
global using TunnelInterfaceNative;
global using TunnelKeys;
global using TunnelMtu;
global using TunnelProbes;
global using TunnelRouteManagement;
global using TunnelService;
global using TunnelServices;
global using TunnelSettings;
global using TunnelStatus;
global using TunnelingConfiguration;
global using TunnelingModels;
global using UD53vuV7F7H7dbVPkku.bJUsy4VmHjUC49v62QF;
global using Ui.Process;
global using UiBridge;
global using UiCallbacks;
global using UiDispatcher;
global using UiIpc.Callbacks;
global using UiProcessContracts;
global using UiProcessHealth;
global using UiProcessHealthCheckContracts;
global using UiProcessHealthChecks;
global using UiSessions;
global using UiStartup;
global using UninstallContracts;
global using UpdateChecks;
global using UpdateContracts;
global using UpdateWorkflow;
global using Updater;
global using UpdaterClient;
global using UpdaterCommands;
global using UpdaterContracts;
global using UpdaterErrors;
global using UpdaterFiles;
global using UpdaterHost;
global using UpdaterLaunch;
global using Updates;
global using Updates.Installer;
global using UrlFiltering;
global using UrlFiltering.Firefly;
global using UrlFiltering.Requests;
global using UrlFilteringConfiguration;
global using UrlFilteringModel;
global using UrlFilteringPolicyModel;
global using UrlSchemaCleanup;
global using UserAccess;
global using UserIdentity;
global using UserNameResolution;
global using UserProfileClient;
global using UserProfileContracts;
global using UserProfileHost;
global using UserProfileHosting;
global using UserProfileMigration;
global using UserProfileSids;
global using UserProfileStorage;
global using UserProfileSync;
global using UserProfiles;
global using UserSessions;
global using UserSettings;
global using Validate;
global using ValueConverterContracts;
global using ValueProviders;
global using ValueSources;
global using VersionModels;
global using ViewModel.Interfaces.BaseInterfaces;
global using ViewModelContracts;
global using Vpn.Connection;
global using Vpn.Events;
global using Vpn.MtuFix;
global using Vpn.Protocols;
global using Vpn.Wifi.Service;
global using VpnClient;
global using VpnClient.Connection;
global using VpnClientApi;
global using VpnConnection;
global using VpnConnectionControl;
global using VpnConnectorContract;
global using VpnContracts;
global using VpnControl;
global using VpnControlBase;
global using VpnControllers;
global using VpnCore.Endpoint;
global using VpnCore.Network;
global using VpnCore.Results;
global using VpnCore.Sessions;
global using VpnEvents;
global using VpnExtensions;
global using VpnFramework;
global using VpnHostBridge;
global using VpnHostConnection;
global using VpnHostEvents;
global using VpnHostIpc;
global using VpnHostLifecycle;
global using VpnHostService;
global using VpnHosting;
global using VpnKillSwitch;
global using VpnNetworking;
global using VpnRouting;
global using VpnSdpClient;
global using VpnService;
global using VpnService2;
global using VpnServiceContracts;
global using VpnServiceInterface;
global using VpnSetup;
global using VpnStateAwaiting;
global using VpnStateDelegates;
global using VpnStateEvents;
global using VpnStateFilters;
global using VpnStatusReporting;
global using VpnStatusSnapshot;
global using WebApiBindings;
global using WebFiltering;
global using WebRequests;
global using WgHost.Tunnel;
global using WifiIpcService;
global using WifiScanning;
global using WifiScanning2;
global using WifiSecurity;
global using WifiSecurityMonitor;
global using WifiSecurityMonitoring;
global using WifiSettingsMessages;
global using WindowDiagnostics;
global using WindowPositioning;
global using WindowsServiceHost;
global using WireGuard.Control;
global using WireGuardFactories;
global using WireGuardHealth;
global using WireGuardHealthCheckContracts;
global using WireGuardHealthChecks;
global using WireGuardHealthContracts;
global using WireGuardInterop;
global using WireGuardLog;
global using WireGuardService;
global using WireGuardTunnel;
global using WireGuardTunnelService;
global using WireGuardTunnels;
global using WireGuardVpn;
global using WireguardState;
global using WireguardTunnels;
global using WlanComControl;
global using WlanInterop;
global using WlanNetworks;
global using Workflow;
global using WpfTopNotification;
global using Yarkon.Agent.Client;
global using YarkonAgent;
global using YarkonChannels;
global using YarkonClient;
global using YarkonConnector;
global using YarkonEvents;
global using YarkonGrpc;
global using Zenrora;
global using Zenrora.Cli.Commands;
global using Zenrora.Cli.Ipc;
global using Zenrora.Cli.Utils;
global using Zenrora.CrossSolution;
global using Zenrora.CrossSolution.Enrichment;
global using Zenrora.CrossSolution.Logging;
global using Zenrora.CrossSolution.Misc;
global using Zenrora.Extensions;
global using Zenrora.Helpers;
global using Zenrora.Languages.Resources;
global using Zenrora.Route;
global using Zenrora.SelfProtection;
global using Zenrora.SelfProtection.Common;
global using Zenrora.SelfProtection.Common.Throttler;
global using Zenrora.SelfProtection.Config;
global using Zenrora.SelfProtection.Events;
global using Zenrora.SelfProtection.Events.Aggregation;
global using Zenrora.SelfProtection.Events.Constants;
global using Zenrora.SelfProtection.Events.Enrichers;
global using Zenrora.SelfProtection.Events.Filtering;
global using Zenrora.SelfProtection.Events.Helpers;
global using Zenrora.SelfProtection.Events.Models;
global using Zenrora.SelfProtection.Events.Throttle;
global using Zenrora.SelfProtection.FileSystemProtection;
global using Zenrora.SelfProtection.ProcessProtection;
global using Zenrora.SelfProtection.RegistryProtection;
global using Zenrora.Service;
global using Zenrora.Service.Implementation.FixDisabledIPv6;
global using Zenrora.TB;
global using Zenrora.Updater.Certificates;
global using Zenrora.Updater.Migration;
global using Zenrora.Updater.Services;
global using Zenrora.View.Helpers;
global using Zenrora.VpnHost;
global using Zenrora.WgHost;
global using Zenrora.WireGuard.API;
global using Zenrora.WireGuard.API.Entities;
global using Zenrora.WireGuard.API.Native;
global using Zenrora.WireGuard.API.exceptions;
global using Zenrora.Yarkon.Proto;
global using Zenrora.Yarkon.Proto.Agent.V1;
global using ZipArchiving;
global using agent_plap_helper.plap_installer;
global using api;
global using d2YUZArg7MeSuO5YdRb;
global using events;
global using interfaces;
global using m647Ne5NNB5oKVrp1TK;
global using nfapinet;
global using pm.api;
global using pm.api.impl;
global using pm.api.interfaces;
global using pm.api.interop;
global using sdpv2;
global using sdpv2.api;
global using sdpv2.api.constants;
global using sdpv2.api.interfaces;
global using sdpv2.api.model;
global using sdpv2.api.model.events;
global using sdpv2.api.support.interfaces;
global using sdpv2.utils;
global using tcNx7MSOxloBQOZaYYV;
global using tornevio;
global using tornevio.library_loader;
global using tornevio.library_loader.Exceptions;
global using xEMf5DrW0ei0VyweGkU;
global using xdrevBackDcpXMW95Zp;

namespace ARecordTypes { }
namespace Accounts { }
namespace Ace { }
namespace AdapterConfiguration { }
namespace AdapterEndpoints { }
namespace AdapterStates { }
namespace AeDebugRegistry { }
namespace Agent.Configuration { }
namespace Agent.EndpointPolicy { }
namespace Agent.EventMessages { }
namespace Agent.Host { }
namespace Agent.PageConfiguration { }
namespace Agent.TunnelingConfiguration { }
namespace AgentCli { }
namespace AgentCommands { }
namespace AgentConfiguration { }
namespace AgentEnvironment { }
namespace AgentEvents { }
namespace AgentEvents.Publishing { }
namespace AgentShutdown { }
namespace AgentStartup { }
namespace AgentUpdates { }
namespace AgentsRpc { }
namespace AirplaneModeChecks { }
namespace Allowlist { }
namespace AlveDor { }
namespace AlveDorHost { }
namespace Analytics { }
namespace Antivirus { }
namespace AntivirusEngineModel { }
namespace ApiErrors { }
namespace ApiResponses { }
namespace App.AssemblyAttributes { }
namespace App.Cleanup { }
namespace App.Cli { }
namespace App.ComCallbacks { }
namespace App.ComInterop { }
namespace App.Config.CsrSubject { }
namespace App.Config.Extras { }
namespace App.Config.Features { }
namespace App.Config.License { }
namespace App.Config.Logging { }
namespace App.Config.Proxy { }
namespace App.Config.Templates { }
namespace App.Configuration { }
namespace App.Connectivity.Decisions { }
namespace App.Connectivity.Health { }
namespace App.ConnectivityEvents { }
namespace App.Contracts { }
namespace App.Conversion { }
namespace App.Converters { }
namespace App.DependencyInjection { }
namespace App.Diagnostics { }
namespace App.DnsRedirection { }
namespace App.Dpc.Events { }
namespace App.Environments { }
namespace App.Events.ChannelState { }
namespace App.Exceptions { }
namespace App.Exceptions.Notices { }
namespace App.Exceptions.Wrappers { }
namespace App.FieldBehaviors { }
namespace App.FileListing { }
namespace App.Files { }
namespace App.Formatting { }
namespace App.Hardware { }
namespace App.Identity { }
namespace App.ImageLoading { }
namespace App.Imaging { }
namespace App.Ipc { }
namespace App.Ipc.Contracts { }
namespace App.Launching { }
namespace App.Layouts { }
namespace App.Lifecycle { }
namespace App.Locations { }
namespace App.Logging { }
namespace App.Login { }
namespace App.Lookup { }
namespace App.Model { }
namespace App.Native.Marshalling { }
namespace App.NetworkEvents { }
namespace App.PipeProxies { }
namespace App.PreLogin { }
namespace App.Processing { }
namespace App.ProductInfo { }
namespace App.Protocols { }
namespace App.Readiness { }
namespace App.Rebranding { }
namespace App.Reporting { }
namespace App.ServiceState { }
namespace App.Services { }
namespace App.Sessions { }
namespace App.Settings { }
namespace App.Shell { }
namespace App.ShellInterop { }
namespace App.SilentSso { }
namespace App.Sso { }
namespace App.Sso.Contracts { }
namespace App.Staging { }
namespace App.Startup { }
namespace App.Statistics { }
namespace App.Support { }
namespace App.Swg.Module { }
namespace App.Swg.Routing { }
namespace App.TrustedNetworks { }
namespace App.Tunnel { }
namespace App.Uninstall { }
namespace App.Unions { }
namespace App.UpdateInfo { }
namespace App.Updates { }
namespace App.UserProfiles { }
namespace App.Validation { }
namespace App.Verification { }
namespace App.WireGuard { }
namespace AppArguments { }
namespace AppFileManager { }
namespace AppHostContracts { }
namespace AppLifecycle { }
namespace AppSettingsNamespace { }
namespace AppUpdate { }
namespace ApplyResults { }
namespace ArchiveCore { }
namespace ArpLookup { }
namespace AsciiStreamReader { }
namespace AssemblyAttributes { }
namespace AsyncBuilders { }
namespace AsyncComControl { }
namespace AsyncComService { }
namespace AsyncOperationArgs { }
namespace AsyncOperations { }
namespace AsyncResults { }
namespace AsyncValueCells { }
namespace AsyncWorkflow { }
namespace Auth0.Api { }
namespace Auth0.Clients { }
namespace Auth0.Connections { }
namespace Auth0.Connections.AzureAd { }
namespace Auth0.Connections.Database { }
namespace Auth0.Connections.Okta { }
namespace Auth0.DeviceFlow { }
namespace Auth0.Scim { }
namespace Auth0.Tenants { }
namespace Auth0.Tokens { }
namespace Authentication { }
namespace Authorization.Callbacks { }
namespace AuthorizationCallbacks { }
namespace AuthorizationFlow { }
namespace AutoLogout { }
namespace AutoUpdate { }
namespace BatchProcessing { }
namespace BiEventModels { }
namespace BiEvents { }
namespace BiServices { }
namespace BitFlags { }
namespace BoolConverters { }
namespace BrowserLauncher { }
namespace BrowserLinks { }
namespace BuildConstants { }
namespace BundleQueries { }
namespace CNameRecords { }
namespace CacheIpc { }
namespace CallbackProxies { }
namespace Callbacks { }
namespace CaptivePortalModel { }
namespace CategoryResolution { }
namespace CategoryService { }
namespace CertificateRequest { }
namespace CertificateRequests { }
namespace CertificateStore { }
namespace CertificateStoreTools { }
namespace CertificateValidation { }
namespace ChangeNotification { }
namespace ChannelClients { }
namespace ChannelInfo { }
namespace ChannelManagement { }
namespace ChannelServices { }
namespace ChannelStates { }
namespace Channels.Base { }
namespace Channels.Default { }
namespace Channels.Extended { }
namespace Channels.Fallback { }
namespace Channels.Pending { }
namespace Channels.Transitions { }
namespace Checkpoint.VPN.CrossSolution.Helpers { }
namespace ChinaConnectivity { }
namespace ChinaConnectivityContracts { }
namespace ChinaDetection { }
namespace ChinaDetectionCache { }
namespace ChinaDetectionContracts { }
namespace ChinaGeo { }
namespace ChinaGeoDetection { }
namespace ChinaLicenseGating { }
namespace ChinaLicenseStates { }
namespace ChinaLicensing { }
namespace ChinaLocation { }
namespace ChinaNetworkMonitoring { }
namespace ChinaProbe { }
namespace ChinaProbe.Endpoints { }
namespace ChinaProbe.Firewall { }
namespace ChinaProbe.Results { }
namespace ChinaProbe.Routing { }
namespace ChinaProbe.State { }
namespace ChinaProbeResults { }
namespace ChinaProbeRouting { }
namespace ClearSettings.DataAccess { }
namespace ClientKeys { }
namespace ClientProcess { }
namespace ClientStartup { }
namespace ClientUi { }
namespace Clock { }
namespace Com.EVBEZO.Ixrilia.Firefly.Events { }
namespace Com.EVBEZO.Yarkon.Agent.Common { }
namespace Com.EVBEZO.Yarkon.Agent.Events { }
namespace Com.EVBEZO.Yarkon.Agent.Events.Security.Events { }
namespace Com.EVBEZO.Yarkon.Agent.Health { }
namespace Com.EVBEZO.Yarkon.Common { }
namespace Com.EVBEZO.Yarkon.Firefly.Common { }
namespace Com.EVBEZO.Yarkon.Firefly.Events { }
namespace ComAdapterInterop { }
namespace ComAutomation.Sinks { }
namespace ComBridge.Handlers { }
namespace ComBufferInterop { }
namespace ComCallbackInterop { }
namespace ComCallbacks { }
namespace ComConnectionPoints { }
namespace ComEndpoints { }
namespace ComEventSinkInterop { }
namespace ComEventSinks { }
namespace ComInterop { }
namespace ComLegacyBridge { }
namespace ComLogging { }
namespace ComMessaging { }
namespace ComModels { }
namespace ComOperationHosts { }
namespace ComOperations { }
namespace ComServiceHosts { }
namespace ComSessions { }
namespace ComStatusOperations { }
namespace ComStopHosts { }
namespace ComStringBridge { }
namespace CommandBehaviors { }
namespace CommandLine { }
namespace CommandLineApp { }
namespace CommandLineApp.Agent { }
namespace CommandLineApp.EnvironmentInfo { }
namespace CommandLineApp.Help { }
namespace CommandLineApp.Network { }
namespace CommandLineApp.Output { }
namespace CommandLineParsing { }
namespace CommandResults { }
namespace Common { }
namespace ComparisonFilters { }
namespace CompletionBuilders { }
namespace CompletionCallbacks { }
namespace CompletionSignals { }
namespace CompletionWaiters { }
namespace ConfigAccess { }
namespace ConfigIpc { }
namespace ConfigManagerApi { }
namespace ConfigManagerApi.Constants { }
namespace ConfigManagerApi.Consumer { }
namespace ConfigManagerApi.Helpers { }
namespace ConfigManagerApi.Identity { }
namespace ConfigManagerApi.Interfaces.Consumer { }
namespace ConfigManagerApi.Interfaces.Library { }
namespace ConfigManagerApi.Interfaces.Subscription { }
namespace ConfigManagerApi.Internal { }
namespace ConfigManagerApi.Internal.Constants { }
namespace ConfigManagerApi.Interop { }
namespace ConfigManagerApi.KeyValue { }
namespace ConfigManagerApi.Model { }
namespace ConfigManagerApi.Subscription { }
namespace Configuration { }
namespace ConfigurationExport { }
namespace ConfigurationImporter { }
namespace ConnectResults { }
namespace ConnectionCredentials { }
namespace ConnectionDecision { }
namespace ConnectionDecisions { }
namespace ConnectionErrors { }
namespace ConnectionModels { }
namespace ConnectionParameters { }
namespace ConnectionResults { }
namespace ConnectionSettingsModel { }
namespace ConnectionStateModels { }
namespace ConnectionStatistics { }
namespace ConnectionThrottling { }
namespace ConnectionTiming { }
namespace ConnectivityHealth { }
namespace ConnectivityMonitoring { }
namespace ConnectivityObservers { }
namespace ConnectivityProbes { }
namespace ConsoleOutput { }
namespace Contracts { }
namespace Control { }
namespace ControllerWatchdog { }
namespace Controls { }
namespace Costura { }
namespace Cphsmon.Api { }
namespace Cphsmon.Api.Constants { }
namespace Cphsmon.Api.Enums { }
namespace Cphsmon.Api.Model { }
namespace CredentialChecks { }
namespace Crypto.KeyAccess { }
namespace CryptoProcessingService { }
namespace CsrConfig { }
namespace CsrParametersModel { }
namespace CsrSettingsModel { }
namespace CustomControls { }
namespace DataMessages { }
namespace DebugSettingsModel { }
namespace Dependencies { }
namespace DependencyInjectionExtensions { }
namespace DetectionCacheResults { }
namespace DeviceAuth { }
namespace DeviceAuthorization { }
namespace DeviceContextHost { }
namespace DeviceContracts { }
namespace DeviceFlowErrors { }
namespace DeviceFlowStates { }
namespace DeviceIdentity { }
namespace DeviceService { }
namespace DeviceSessionManagement { }
namespace DeviceSessionState { }
namespace DeviceSessions { }
namespace DeviceState { }
namespace Dhcp { }
namespace DhcpExceptions { }
namespace DhcpFiltering { }
namespace DhcpOptionLists { }
namespace DhcpOptions { }
namespace DhcpPacket { }
namespace DhcpRouteCleanup { }
namespace DhcpRouteMonitoring { }
namespace DhcpSignals { }
namespace Diagnostics { }
namespace Diagnostics.Collection { }
namespace Diagnostics.Writers { }
namespace DiagnosticsBase { }
namespace DiagnosticsCollection { }
namespace DiagnosticsLogs { }
namespace DiagnosticsSection { }
namespace DirectoryModels { }
namespace DirectorySettings { }
namespace DisconnectedStates { }
namespace Dispatching { }
namespace Dns.Rules { }
namespace DnsCache { }
namespace DnsDiagnostics { }
namespace DnsFormatting { }
namespace DnsInterop { }
namespace DnsLeakFix { }
namespace DnsLogging { }
namespace DnsMessaging { }
namespace DnsNames { }
namespace DnsPolicy { }
namespace DnsProbes { }
namespace DnsQuestions { }
namespace DnsRecordModel { }
namespace DnsRecordTypes { }
namespace DnsRecords { }
namespace DnsRedirection { }
namespace DnsReplaceRules { }
namespace DnsResolution { }
namespace DnsRewrite { }
namespace DnsStatusCodes { }
namespace DnsWire { }
namespace DorlaTor { }
namespace DorlaTor.Adorners { }
namespace DorlaTor.Advanced.Constants { }
namespace DorlaTor.Agent.Analytics { }
namespace DorlaTor.AppGlobalServices { }
namespace DorlaTor.Bridges.DataModels { }
namespace DorlaTor.Common.Model { }
namespace DorlaTor.Connectivity { }
namespace DorlaTor.Contracts { }
namespace DorlaTor.Controls { }
namespace DorlaTor.Converters { }
namespace DorlaTor.Core { }
namespace DorlaTor.Core.API { }
namespace DorlaTor.Core.Abstract { }
namespace DorlaTor.Core.Abstract.AbstractClass { }
namespace DorlaTor.Core.Api.Models { }
namespace DorlaTor.Core.AppInfo.Model { }
namespace DorlaTor.Core.AppInfo.Model.Abstract { }
namespace DorlaTor.Core.Arp { }
namespace DorlaTor.Core.Auth { }
namespace DorlaTor.Core.Authentication { }
namespace DorlaTor.Core.Billing { }
namespace DorlaTor.Core.BindingVariablesProviders { }
namespace DorlaTor.Core.CMServices { }
namespace DorlaTor.Core.CircuitBreaker { }
namespace DorlaTor.Core.ClientLogsCollection { }
namespace DorlaTor.Core.Commands.Models { }
namespace DorlaTor.Core.Commands.MultiProtocolCommands { }
namespace DorlaTor.Core.Common { }
namespace DorlaTor.Core.Common.Helpers { }
namespace DorlaTor.Core.CommonClientCode.ViewModel { }
namespace DorlaTor.Core.Config { }
namespace DorlaTor.Core.Configuration { }
namespace DorlaTor.Core.ConfigurationCM { }
namespace DorlaTor.Core.Configurations { }
namespace DorlaTor.Core.Connectivity { }
namespace DorlaTor.Core.Connectivity.Probes { }
namespace DorlaTor.Core.Context { }
namespace DorlaTor.Core.Cooldown { }
namespace DorlaTor.Core.CrossFramework.EqualityComparer { }
namespace DorlaTor.Core.CrossSolution { }
namespace DorlaTor.Core.CrossSolutionEvents { }
namespace DorlaTor.Core.CrossSolutionEvents.Model.Events.Kernel { }
namespace DorlaTor.Core.DNSInfo { }
namespace DorlaTor.Core.DeviceAuth { }
namespace DorlaTor.Core.Diagnostics { }
namespace DorlaTor.Core.Diagnostics.Enums { }
namespace DorlaTor.Core.DllLoader { }
namespace DorlaTor.Core.DomainHandlers { }
namespace DorlaTor.Core.EnrichmentNS { }
namespace DorlaTor.Core.EventReporter { }
namespace DorlaTor.Core.EventReporters { }
namespace DorlaTor.Core.EventReporters.Reporters { }
namespace DorlaTor.Core.Events { }
namespace DorlaTor.Core.Extensions { }
namespace DorlaTor.Core.FeatureFlags { }
namespace DorlaTor.Core.FileUtilities { }
namespace DorlaTor.Core.Forticlient { }
namespace DorlaTor.Core.Fwo { }
namespace DorlaTor.Core.Fwo.Serializables { }
namespace DorlaTor.Core.HW { }
namespace DorlaTor.Core.Helpers { }
namespace DorlaTor.Core.Http { }
namespace DorlaTor.Core.Http.Client { }
namespace DorlaTor.Core.Ichi { }
namespace DorlaTor.Core.IdentityAssertion { }
namespace DorlaTor.Core.IdentityCM { }
namespace DorlaTor.Core.IdleMonitoring { }
namespace DorlaTor.Core.Implementations { }
namespace DorlaTor.Core.InterProcCommunication { }
namespace DorlaTor.Core.InterProcessCommunication { }
namespace DorlaTor.Core.Interfaces { }
namespace DorlaTor.Core.Ipc { }
namespace DorlaTor.Core.Ipc.Client { }
namespace DorlaTor.Core.Ipc.Interfaces { }
namespace DorlaTor.Core.Ipc.Model { }
namespace DorlaTor.Core.Ipc.Model.Profile { }
namespace DorlaTor.Core.Ipc.Model.Wifi { }
namespace DorlaTor.Core.Ipc.Models { }
namespace DorlaTor.Core.Ipc.Server { }
namespace DorlaTor.Core.Ipc.Service { }
namespace DorlaTor.Core.KeyValueCM { }
namespace DorlaTor.Core.Log { }
namespace DorlaTor.Core.Logging { }
namespace DorlaTor.Core.Management { }
namespace DorlaTor.Core.Misc { }
namespace DorlaTor.Core.Misc.CommandLine { }
namespace DorlaTor.Core.Misc.Dns { }
namespace DorlaTor.Core.Models { }
namespace DorlaTor.Core.Models.Auth { }
namespace DorlaTor.Core.Models.Authentication { }
namespace DorlaTor.Core.Models.Connection { }
namespace DorlaTor.Core.Models.Sdp { }
namespace DorlaTor.Core.Models.Sso { }
namespace DorlaTor.Core.Modules.ProcessPID { }
namespace DorlaTor.Core.NRPT { }
namespace DorlaTor.Core.NamedPipesIpc { }
namespace DorlaTor.Core.NamedPipesIpc.Proxies { }
namespace DorlaTor.Core.NamedPipesIpc.Responses { }
namespace DorlaTor.Core.Native.Power { }
namespace DorlaTor.Core.Native.Services { }
namespace DorlaTor.Core.Native.WindowsService { }
namespace DorlaTor.Core.Network { }
namespace DorlaTor.Core.Network.Adapter { }
namespace DorlaTor.Core.Network.Lib { }
namespace DorlaTor.Core.Notifications { }
namespace DorlaTor.Core.Osquery { }
namespace DorlaTor.Core.Packages { }
namespace DorlaTor.Core.Paths { }
namespace DorlaTor.Core.Persistence { }
namespace DorlaTor.Core.Pia { }
namespace DorlaTor.Core.PrlDebug { }
namespace DorlaTor.Core.ProfileManager { }
namespace DorlaTor.Core.ProfileManager.Abstract { }
namespace DorlaTor.Core.ProfileManager.Model { }
namespace DorlaTor.Core.Properties { }
namespace DorlaTor.Core.Proto.SpeedTestService { }
namespace DorlaTor.Core.PwdSpecific { }
namespace DorlaTor.Core.Resources { }
namespace DorlaTor.Core.SSO { }
namespace DorlaTor.Core.Sdp { }
namespace DorlaTor.Core.Sdp.Models { }
namespace DorlaTor.Core.Sdp.Services { }
namespace DorlaTor.Core.Sdp.Services.Patterns { }
namespace DorlaTor.Core.SdpValidatorApi { }
namespace DorlaTor.Core.Security { }
namespace DorlaTor.Core.Security.Certificate.Manager { }
namespace DorlaTor.Core.Security.Certificate.Store { }
namespace DorlaTor.Core.Security.Enums { }
namespace DorlaTor.Core.Security.Mac { }
namespace DorlaTor.Core.Server { }
namespace DorlaTor.Core.Servers { }
namespace DorlaTor.Core.Services { }
namespace DorlaTor.Core.Services.Abstract { }
namespace DorlaTor.Core.Services.Authentication { }
namespace DorlaTor.Core.Settings { }
namespace DorlaTor.Core.Snowplow { }
namespace DorlaTor.Core.Speed { }
namespace DorlaTor.Core.Sso { }
namespace DorlaTor.Core.StateMachine { }
namespace DorlaTor.Core.Storage { }
namespace DorlaTor.Core.SupportTools { }
namespace DorlaTor.Core.SwgAlwaysOn { }
namespace DorlaTor.Core.SwgAlwaysOn.Exceptions { }
namespace DorlaTor.Core.SwgAlwaysOnCache { }
namespace DorlaTor.Core.Trigger { }
namespace DorlaTor.Core.TrustedWifi { }
namespace DorlaTor.Core.Updater { }
namespace DorlaTor.Core.Validations { }
namespace DorlaTor.Core.Validations.FeatureValidation { }
namespace DorlaTor.Core.Varutils { }
namespace DorlaTor.Core.Vpn { }
namespace DorlaTor.Core.Vpn.Abstract { }
namespace DorlaTor.Core.Vpn.Contract { }
namespace DorlaTor.Core.VpnCore { }
namespace DorlaTor.Core.VpnCore.VpnConnection { }
namespace DorlaTor.Core.VpnCore.VpnConnection.Types { }
namespace DorlaTor.Core.WFPBypassRouteProvider { }
namespace DorlaTor.Core.WLANAuthManager { }
namespace DorlaTor.Core.WMI { }
namespace DorlaTor.Core.WebApiEntities { }
namespace DorlaTor.Core.WebApiForSmb { }
namespace DorlaTor.Core.WebApiForSmb.AppSync { }
namespace DorlaTor.Core.WebApiForSmb.Auth0 { }
namespace DorlaTor.Core.WebApiForSmb.Auth0.SilentSso { }
namespace DorlaTor.Core.WebApiForSmb.EndpointProtection { }
namespace DorlaTor.Core.WebApiInterface { }
namespace DorlaTor.Core.WebApiInterface.Appium { }
namespace DorlaTor.Core.WebApiInterface.Object { }
namespace DorlaTor.Core.WfpModuleApi { }
namespace DorlaTor.Core.Win32.IpHelpers { }
namespace DorlaTor.Core.WindowsServiceUtils { }
namespace DorlaTor.Core.Wpf { }
namespace DorlaTor.Device { }
namespace DorlaTor.EncryptionDll { }
namespace DorlaTor.Enums { }
namespace DorlaTor.Flavors.Service.China { }
namespace DorlaTor.HardwareChecks { }
namespace DorlaTor.Helpers { }
namespace DorlaTor.Host { }
namespace DorlaTor.Http { }
namespace DorlaTor.ImageConversion { }
namespace DorlaTor.ImageLoading { }
namespace DorlaTor.Imaging { }
namespace DorlaTor.Ipc.ClientBridge { }
namespace DorlaTor.Languages { }
namespace DorlaTor.LocalizedGroups { }
namespace DorlaTor.Messages { }
namespace DorlaTor.Misc { }
namespace DorlaTor.NavigationExtensions { }
namespace DorlaTor.Networking { }
namespace DorlaTor.Properties { }
namespace DorlaTor.Service { }
namespace DorlaTor.Service.API.InterServices { }
namespace DorlaTor.Service.ApplicationControl { }
namespace DorlaTor.Service.Authentication.Sso { }
namespace DorlaTor.Service.Core { }
namespace DorlaTor.Service.CoreApi { }
namespace DorlaTor.Service.DNS { }
namespace DorlaTor.Service.DPCService { }
namespace DorlaTor.Service.DPCService.consts { }
namespace DorlaTor.Service.Languages { }
namespace DorlaTor.Service.NetFilterHelpers { }
namespace DorlaTor.Service.NetworkFiltering { }
namespace DorlaTor.Service.PreLogonAccess.IPC.api.model { }
namespace DorlaTor.Service.Properties { }
namespace DorlaTor.Service.Security { }
namespace DorlaTor.Service.SplitTunnel { }
namespace DorlaTor.Service.Update { }
namespace DorlaTor.Service.Utils { }
namespace DorlaTor.Service.WireGuard { }
namespace DorlaTor.ServiceStartup { }
namespace DorlaTor.SingleInstance { }
namespace DorlaTor.SkinManagement { }
namespace DorlaTor.StyleExtensions { }
namespace DorlaTor.SysTray.Model { }
namespace DorlaTor.Taskbar { }
namespace DorlaTor.TaskbarIconExtensions { }
namespace DorlaTor.Telemetry { }
namespace DorlaTor.Toast { }
namespace DorlaTor.Toast.Enums { }
namespace DorlaTor.Toast.Interfaces { }
namespace DorlaTor.Toast.Model { }
namespace DorlaTor.TrustedNetworks.Contracts { }
namespace DorlaTor.Uninstall { }
namespace DorlaTor.Update { }
namespace DorlaTor.Updater.Components { }
namespace DorlaTor.Utility { }
namespace DorlaTor.ViewModel { }
namespace DorlaTor.ViewModel.Abstraction { }
namespace DorlaTor.ViewModel.DependenciesManagers { }
namespace DorlaTor.ViewModel.ExternalModulesWrappers { }
namespace DorlaTor.ViewModel.Mock { }
namespace DorlaTor.ViewModel.Wrappers { }
namespace DorlaTor.ViewModel.Wrappers.ExternalModulesWrappers { }
namespace DorlaTor.ViewModel.Wrappers.StaticModulesWrappers { }
namespace DorlaTor.ViewModels { }
namespace DorlaTor.Views { }
namespace DorlaTor.Views.Helpers { }
namespace DorlaTor.Views.LoginPageControls { }
namespace DorlaTor.Views.MainPageControls { }
namespace DorlaTor.Views.MainPageControls.TabHomeScreen { }
namespace DorlaTor.Views.MainPageControls.TabNetworksScreen { }
namespace DorlaTor.Views.MainPageControls.TabNetworksScreen.Filtering { }
namespace DorlaTor.Views.MainPageControls.TabSettingsScreen.SettingsNetwork { }
namespace DorlaTor.Views.MainPageControls.TabSupportScreen { }
namespace DorlaTor.Views.MainPageControls.TabSupportScreen.Details { }
namespace DorlaTor.Views.Misc { }
namespace DorlaTor.Views.Misc.ConnFeedbackStars { }
namespace DorlaTor.Views.OnboardingPageControls { }
namespace DorlaTor.Views.QuickAccess { }
namespace DorlaTor.WindowLayout { }
namespace DorlaTor.WpfExtensions { }
namespace Downgrade { }
namespace DowngradeBoot { }
namespace DowngradeFiles { }
namespace DowngradeRestore { }
namespace DowngradeStatePaths { }
namespace DownloadProgress { }
namespace DownloadQueue { }
namespace DpcAnalytics { }
namespace DpcClient { }
namespace DpcCommands { }
namespace DpcCompliance { }
namespace DpcConsumerContracts { }
namespace DpcConsumers { }
namespace DpcErrorReporting { }
namespace DpcEventModels { }
namespace DpcEventRouting { }
namespace DpcEventSinks { }
namespace DpcEvents { }
namespace DpcInformer { }
namespace DpcInterop { }
namespace DpcInterop.NativeDelegates { }
namespace DpcInteropV2 { }
namespace DpcManagement { }
namespace DpcMessages { }
namespace DpcModels { }
namespace DpcNotices { }
namespace DpcOsqueryChecks { }
namespace DpcReporting { }
namespace DpcResultHandling { }
namespace DpcResultModels { }
namespace DpcResults { }
namespace DpcSecurity { }
namespace DpcSecurityCheck { }
namespace DpcSecurityChecks { }
namespace DpcStateChanges { }
namespace DpcStatus { }
namespace EndpointConfiguration { }
namespace EndpointDetection { }
namespace EndpointDetectionStatuses { }
namespace EndpointSources { }
namespace Endpoints { }
namespace EngineConfiguration { }
namespace EngineTypes { }
namespace Enums { }
namespace EnvironmentCommands { }
namespace EnvironmentModels { }
namespace EnvironmentSwitching { }
namespace EnvironmentUpdates { }
namespace ErrorCodeEncoding { }
namespace ErrorReporting { }
namespace ErrorResponseFields { }
namespace ErrorStates { }
namespace ErrorVpnConnectionMessages { }
namespace Errors { }
namespace EventHandling { }
namespace EventLogRecovery { }
namespace EventPayloads { }
namespace EventReporting { }
namespace EventReporting3 { }
namespace EventReporting4 { }
namespace EventSinks { }
namespace EventSources { }
namespace EventSubscriptions { }
namespace Events { }
namespace Events.DpcCallbacks { }
namespace Exceptions { }
namespace ExecutionResults { }
namespace Extensions { }
namespace ExtractionProgress { }
namespace Failures { }
namespace Feature.Toggles { }
namespace FeatureAttributesModel { }
namespace FeatureModels { }
namespace FeatureSettingsModel { }
namespace FeatureToggleService { }
namespace FeatureToggles { }
namespace FeatureTypes { }
namespace Features { }
namespace FieldBehaviorProto { }
namespace FileStore { }
namespace FileSystemAccess { }
namespace FileSystemAdapter { }
namespace FilterExceptions { }
namespace FilterFlags { }
namespace FilterRules { }
namespace Filtering { }
namespace FilteringRules { }
namespace Firefly { }
namespace FireflyBaseSettingsModel { }
namespace FireflyConfigModel { }
namespace FireflyConfiguration { }
namespace FireflyDataModel { }
namespace FireflyDefaults { }
namespace FireflyEngine { }
namespace FireflyEvents { }
namespace FireflyFlagsConfiguration { }
namespace FireflyIntegration { }
namespace FireflyLibrary { }
namespace FireflyLibraryModel { }
namespace FireflyModules { }
namespace FireflyPayloadModel { }
namespace FireflyProfiles { }
namespace FireflyRemovalModel { }
namespace FireflyRequestModel { }
namespace FireflySettingsModel { }
namespace FireflyUrlFiltering { }
namespace FirefoxSettings { }
namespace Firewall { }
namespace FirewallConfigModels { }
namespace FirewallDestinations { }
namespace FirewallFeatures { }
namespace FirewallModel { }
namespace FirewallModels { }
namespace FirewallPorts { }
namespace FirewallResults { }
namespace FirewallRuleFormatting { }
namespace FirewallRuleParsing { }
namespace FirewallRules { }
namespace FirewallScopes { }
namespace FlagEvaluation { }
namespace FlagOptions { }
namespace FlagSetters { }
namespace FlagStates { }
namespace Flags { }
namespace Flags.Provider { }
namespace GatewayDial { }
namespace GeneralConfiguration { }
namespace GeneralProfileConfiguration { }
namespace GeneralProfileModels { }
namespace Google.Api { }
namespace GrpcChannels { }
namespace HResultHelpers { }
namespace Handoff { }
namespace HardwareIdentity { }
namespace HealthCheckContracts { }
namespace HealthProbes { }
namespace Heijden.DNS { }
namespace Heijden.Dns { }
namespace HostFirewall { }
namespace HostedServices { }
namespace Hosting.Listeners { }
namespace Hosting.Sessions { }
namespace HttpTransport { }
namespace Hubs { }
namespace ICSharpCode.SharpZipLib.Zip { }
namespace IPCService { }
namespace Identification { }
namespace Identity { }
namespace IdentityProviderModels { }
namespace IdentityProviders { }
namespace IdleEvents { }
namespace IdleLogout { }
namespace IdleTiming { }
namespace Ikev2SplitTunneling { }
namespace ImageCaching { }
namespace ImageConversion { }
namespace ImageLoading { }
namespace ImageLoading2 { }
namespace ImageToggleControls { }
namespace Info { }
namespace Injection { }
namespace InterfaceTable { }
namespace InternetProbes { }
namespace InternetProbing { }
namespace InternetStatus { }
namespace InternetStatusEvents { }
namespace InternetStatusModels { }
namespace IpInterfaceQueries { }
namespace IpRouteManagement { }
namespace IpRouting { }
namespace IpRouting.Native { }
namespace Ipc.ClientSession { }
namespace Ipc.Connectivity { }
namespace IpcClients { }
namespace IpcConfig { }
namespace IpcHealthChecks { }
namespace IpcProxies { }
namespace Ipv6Control { }
namespace Ipv6Management { }
namespace ItemCollections { }
namespace ItemStore { }
namespace JsonSettings { }
namespace JumpLists { }
namespace KeyValueModels { }
namespace KeyValueStorage { }
namespace KeyValueStore { }
namespace KillSwitch { }
namespace LanBlocking { }
namespace LanIsolation { }
namespace LanMonitoring { }
namespace Launcher { }
namespace LegacyComInterop { }
namespace LengthPrefixed { }
namespace Lifecycle { }
namespace Listing.Providers { }
namespace LiveMeasurementParsing { }
namespace LogCollection { }
namespace LogConfiguration { }
namespace LogFormatting { }
namespace LogLevels { }
namespace LogOptionsConfiguration { }
namespace Logging { }
namespace LoggingBase { }
namespace LoggingBridge { }
namespace LoggingSettings { }
namespace Login.Service { }
namespace Login.Streaming { }
namespace LoginServices { }
namespace LogsCollection { }
namespace Lookup { }
namespace Machines { }
namespace MagicOnion { }
namespace MagicOnion.Server { }
namespace MagicOnion.Server.Hubs { }
namespace MainWindowPlacement { }
namespace MalwareProtection { }
namespace MalwareProtectionModel { }
namespace ManagedWifi { }
namespace Management { }
namespace MappedJournal { }
namespace MessageLogging { }
namespace MessageSources { }
namespace MessageUI { }
namespace Messages { }
namespace Messaging { }
namespace Messaging2 { }
namespace MetadataLabels { }
namespace Models { }
namespace ModuleContracts { }
namespace MonitorInterop { }
namespace Monitoring { }
namespace Monitoring.Watchers { }
namespace MtuDetection { }
namespace NETWORKLIST { }
namespace NJsonSchema { }
namespace NJsonSchema.Validation { }
namespace NLogSinks { }
namespace NameAccessors { }
namespace NameProviders { }
namespace NamedItems { }
namespace Naming { }
namespace Native { }
namespace Native.Interop { }
namespace NativeComApi { }
namespace NativeDns { }
namespace NativeHeaders { }
namespace NativeInterop { }
namespace NativeIpHelper { }
namespace NativeLayouts { }
namespace NativeRouting { }
namespace NativeStringComInterop { }
namespace NativeStructs { }
namespace Navigation { }
namespace NavigationExtensions { }
namespace Net.Addressing { }
namespace Net.NetworkInfo { }
namespace NetCfg { }
namespace Netfilter { }
namespace Netfilter.Firewall { }
namespace NetfilterRepair { }
namespace NetfilterRules { }
namespace NetworkAdapterModels { }
namespace NetworkAdapterMonitoring { }
namespace NetworkAdapters { }
namespace NetworkAddressChecks { }
namespace NetworkAddresses { }
namespace NetworkAddressing { }
namespace NetworkBlocking { }
namespace NetworkCategories { }
namespace NetworkCategorySetter { }
namespace NetworkChangeEvents { }
namespace NetworkChecks { }
namespace NetworkCommands { }
namespace NetworkConfig { }
namespace NetworkDefaults { }
namespace NetworkEvents { }
namespace NetworkFilter { }
namespace NetworkFilterCache { }
namespace NetworkFilterFacade { }
namespace NetworkFilterFormatting { }
namespace NetworkFilterHost { }
namespace NetworkFilterResults { }
namespace NetworkFilterRules { }
namespace NetworkIdentityMonitoring { }
namespace NetworkIdentityWatch { }
namespace NetworkInfo { }
namespace NetworkInterfaces { }
namespace NetworkInterop { }
namespace NetworkList { }
namespace NetworkListComInterop { }
namespace NetworkListInterop { }
namespace NetworkMonitoring { }
namespace NetworkPolicyChecks { }
namespace NetworkProbes { }
namespace NetworkProfileConfiguration { }
namespace NetworkRouting { }
namespace NetworkServiceContracts { }
namespace NetworkServices { }
namespace NetworkStatusCodes { }
namespace Networking { }
namespace Networking.Cidr { }
namespace Networking.InterfaceMetrics { }
namespace Networking.Routes { }
namespace NotificationSources { }
namespace Notifications { }
namespace NotifyCache { }
namespace NotifySuspension { }
namespace Nwaaes4duTCUTFDZVtr { }
namespace OAuthModels { }
namespace OBtMCeBlAbGXMBZNGUL { }
namespace OGCMqoBXEVF9mldcJUF { }
namespace OpenVpnConnection { }
namespace OpenVpnConnector { }
namespace OpenVpnControl { }
namespace OpenVpnManagement { }
namespace OperationHostBasicInterop { }
namespace OperationResults { }
namespace Options { }
namespace OsqueryExecution { }
namespace OsqueryIpc { }
namespace PNTvnYaDtdvWxPuDslo { }
namespace PackResources { }
namespace PackedCodes { }
namespace PacketHandling { }
namespace PairValueModels { }
namespace PairValueRecords { }
namespace ParseFaults { }
namespace PayloadModels { }
namespace Payloads { }
namespace PerformanceConfiguration { }
namespace PingChecks { }
namespace PingProbes { }
namespace PingProbing { }
namespace Placeholders { }
namespace PlainMessages { }
namespace PlapActivity { }
namespace PlapEvents { }
namespace PlapIpcMessages { }
namespace PlapStatusHelpers { }
namespace Plugins { }
namespace Policies { }
namespace PolicyChecks { }
namespace PolicyFlagsModel { }
namespace PortRanges { }
namespace PowerNotifications { }
namespace PowerSuspendResume { }
namespace PreLogin { }
namespace PreLoginAgent { }
namespace PreLoginEvents { }
namespace PreLoginFlow { }
namespace PreLoginStates { }
namespace PreLoginStorage { }
namespace PreLoginTriggers { }
namespace PreLogonAuthModels { }
namespace PreLogonStateMachine { }
namespace Presentation { }
namespace ProactiveMonitor { }
namespace ProactiveMonitoring { }
namespace ProbeEndpoints { }
namespace ProbeRouteGuards { }
namespace ProbeRouting { }
namespace ProbeTlsValidation { }
namespace ProcessControl { }
namespace ProcessProtection { }
namespace Processing.Errors { }
namespace ProducerProto { }
namespace ProductCatalog { }
namespace ProductUpdates { }
namespace ProfileData { }
namespace ProfileServices { }
namespace ProfileSettings { }
namespace ProfileSource { }
namespace ProfileSync { }
namespace ProfileSyncContracts { }
namespace Profiles { }
namespace Profiles.Catalog { }
namespace ProgressContracts { }
namespace PropertyChanged { }
namespace Protection { }
namespace ProtectionConfiguration { }
namespace ProtectionLibrary { }
namespace ProtectionSettingsModel { }
namespace ProtoHeaders { }
namespace ProtoRuntime { }
namespace ProtocolSelection { }
namespace ProtocolViewModels { }
namespace PtrRecords { }
namespace PublicIp { }
namespace PublicIpLookup { }
namespace PublicIpServices { }
namespace QNnMLiY70RaQU4k5QqF { }
namespace QueueContracts { }
namespace QuickRestartLogin { }
namespace RangeFilters { }
namespace RasVpn.Connections { }
namespace RateLimiting { }
namespace Readiness { }
namespace RecoveryControl { }
namespace Redirection { }
namespace RedirectionRoutes { }
namespace Regional.Network { }
namespace RegistryFiltering { }
namespace RegistryMigration { }
namespace RemoteCommands { }
namespace Reporting { }
namespace RequestCompletion { }
namespace Requests { }
namespace ResponseStreams { }
namespace ResultCodes { }
namespace ReturnCodes { }
namespace RouteHealth { }
namespace RouteHealthCheckContracts { }
namespace RouteHealthChecks { }
namespace RouteHealthContracts { }
namespace RouteManagement { }
namespace RouteProviders { }
namespace RouterProbes { }
namespace RouterStatus { }
namespace Routing { }
namespace RoutingContracts { }
namespace RuleExtensions { }
namespace RuntimeSettingsEvents { }
namespace SRBnsaDmQw8vjpcjvFV.zufOSADfnQH5PasdMAy { }
namespace SSOToolbox { }
namespace SWGDLL { }
namespace Sdp.LoginRecovery { }
namespace Sdp.WireGuard { }
namespace SdpBundles { }
namespace SdpChannelHandling { }
namespace SdpMessageCodes { }
namespace SdpSessionManagement { }
namespace SdpV2Client { }
namespace SdpV2Client.Abstractions { }
namespace SdpV2Client.ConnectErrors { }
namespace SdpV2Client.DisconnectErrors { }
namespace SdpV2Client.Events { }
namespace SdpV2Client.FatalErrors { }
namespace SdpV2Client.Firefly { }
namespace SdpV2Client.Notifications { }
namespace SdpV2Client.ReconnectErrors { }
namespace SdpV2Client.Reconnection { }
namespace SdpV2Client.References { }
namespace SdpV2Client.State { }
namespace SdpV2Client.StateData { }
namespace SdpV2Integration { }
namespace SecureWebGateway { }
namespace SecurityEngineCallbacks { }
namespace SecurityEngines { }
namespace SecurityQuery { }
namespace SelfProtectionGate { }
namespace ServerCertificateValidation { }
namespace ServerConfiguration { }
namespace ServerConnectivity { }
namespace Servers { }
namespace Service.AgentUpdates { }
namespace Service.Net.Dns { }
namespace ServiceAgent { }
namespace ServiceCallbacks { }
namespace ServiceClients { }
namespace ServiceConfiguration { }
namespace ServiceContracts { }
namespace ServiceControl { }
namespace ServiceControllers { }
namespace ServiceEvents { }
namespace ServiceExtensions { }
namespace ServiceHelpers { }
namespace ServiceHost { }
namespace ServiceHost.Startup { }
namespace ServiceHostApp { }
namespace ServiceIpIdentityModel.Model { }
namespace ServiceLauncher { }
namespace ServiceLifecycle { }
namespace ServiceLifetime { }
namespace ServiceModels { }
namespace ServiceMonitoring { }
namespace ServiceMonitors { }
namespace ServiceOptionModels { }
namespace ServiceResults { }
namespace ServiceRunner { }
namespace ServiceShutdown { }
namespace ServiceStartupFix { }
namespace ServiceStartupFixes { }
namespace Services.Authentication { }
namespace Services2 { }
namespace SessionChange { }
namespace SessionCommands { }
namespace SessionControl { }
namespace SessionEvents { }
namespace SessionExpiry { }
namespace SessionHandlers { }
namespace SessionModels { }
namespace SessionMonitoring { }
namespace SessionNotifications { }
namespace SessionRecovery { }
namespace SessionRenewal { }
namespace SessionServices { }
namespace SessionTimers { }
namespace SessionTracking { }
namespace Sessions { }
namespace Sessions.Context { }
namespace Sessions.Monitoring { }
namespace Sessions.Notifications { }
namespace SettingMerging { }
namespace Settings { }
namespace SettingsBaseModel { }
namespace SettingsCache { }
namespace SettingsStorage { }
namespace SetupSupervisor { }
namespace SharedObjects { }
namespace ShellIcons { }
namespace ShellShortcuts { }
namespace ShortcutReconciliation { }
namespace SidAccess { }
namespace SignInClient { }
namespace SilentSso { }
namespace SilentSsoLogin { }
namespace SimpleWifi { }
namespace SingleInstance { }
namespace SingleValueModels { }
namespace SingleValueRecords { }
namespace SingletonRegistration { }
namespace SmartNameResolutionPolicy { }
namespace SmartNotification { }
namespace SmartTunnel { }
namespace SnapshotReporting { }
namespace SnowplowReporting { }
namespace SoaRecords { }
namespace SocketEndpoints { }
namespace SpeedTest { }
namespace SpeedTest.Models { }
namespace SplitTunnelingConfig { }
namespace SplitTunnelingConfig.Formatting { }
namespace SplitTunnelingConfiguration { }
namespace SplitTunnelingControl { }
namespace SplitTunnelingStorage { }
namespace StaDispatcher { }
namespace StartRequestModels { }
namespace Startup { }
namespace StartupArguments { }
namespace StartupPolicy { }
namespace StateFlags { }
namespace StateHandlers.Base { }
namespace StateHandlers.Connected { }
namespace StateHandlers.Disconnected { }
namespace StateHandlers.Empty { }
namespace StateHandlers.Error { }
namespace StateHandlers.Registry { }
namespace StateMessages { }
namespace StatusCodes { }
namespace StatusFlagsModel { }
namespace Storage { }
namespace StoragePaths { }
namespace StringEnumeration { }
namespace StuckConnecting { }
namespace StuckConnectingContracts { }
namespace StuckConnectingDetection { }
namespace StuckConnectingHealthCheckContracts { }
namespace StuckConnectingHealthChecks { }
namespace Styling { }
namespace Support.Logs { }
namespace SupportBranding { }
namespace SuspendResume { }
namespace SwgAgent { }
namespace SwgAlwaysOn { }
namespace SwgAlwaysOn.Tunnel { }
namespace SwgCallbacks { }
namespace SwgCertificateCleanup { }
namespace SwgClient { }
namespace SwgCloudUnit { }
namespace SwgConfiguration { }
namespace SwgConnectionSetup { }
namespace SwgEngine { }
namespace SwgEnums { }
namespace SwgErrors { }
namespace SwgEventHandling { }
namespace SwgHosting { }
namespace SwgIntegration { }
namespace SwgInterop { }
namespace SwgNative { }
namespace SwgNativeFlagsModel { }
namespace SwgNativeFlagsPersistence { }
namespace SwgNativeFlagsSync { }
namespace SwgReporting { }
namespace SwgSecurity { }
namespace SwgSettings { }
namespace SwgStartup { }
namespace SwitchCases { }
namespace SwitchConverters { }
namespace SyncClient { }
namespace Systems.SDP_V2.Api { }
namespace Taskbar { }
namespace TcpConnect { }
namespace TcpConnectors { }
namespace Telemetry.Envelopes { }
namespace Telemetry.Parsing { }
namespace Telemetry.Reporting { }
namespace TenantInfoManagement { }
namespace TenantInfoModels { }
namespace TenantSettings { }
namespace TenantWorkspace { }
namespace TestCommands { }
namespace TextConverters { }
namespace ThreadSafeFlags { }
namespace Threading { }
namespace TickTiming { }
namespace Timeouts.Provider { }
namespace Timers { }
namespace Timing { }
namespace TitledMessages { }
namespace TlsConfiguration { }
namespace ToggleModels { }
namespace ToggleStates { }
namespace Topshelf { }
namespace Topshelf.HostConfigurators { }
namespace Topshelf.Runtime { }
namespace TrafficStatistics { }
namespace TrayContracts { }
namespace TrayIcon { }
namespace TriggerActions { }
namespace TripleValueModels { }
namespace TripleValueRecords { }
namespace TroubleshootingSwitches { }
namespace TrustedNetworkEvents { }
namespace TrustedNetworks { }
namespace TrustedServers { }
namespace TrustedWiredNetworks { }
namespace Tunnel.HostControl { }
namespace TunnelCallbacks { }
namespace TunnelContracts { }
namespace TunnelControl { }
namespace TunnelEndpoints { }
namespace TunnelErrors { }
namespace TunnelInterfaceNative { }
namespace TunnelKeys { }
namespace TunnelMtu { }
namespace TunnelProbes { }
namespace TunnelRouteManagement { }
namespace TunnelService { }
namespace TunnelServices { }
namespace TunnelSettings { }
namespace TunnelStatus { }
namespace TunnelingConfiguration { }
namespace TunnelingModels { }
namespace UD53vuV7F7H7dbVPkku.bJUsy4VmHjUC49v62QF { }
namespace Ui.Process { }
namespace UiBridge { }
namespace UiCallbacks { }
namespace UiDispatcher { }
namespace UiIpc.Callbacks { }
namespace UiProcessContracts { }
namespace UiProcessHealth { }
namespace UiProcessHealthCheckContracts { }
namespace UiProcessHealthChecks { }
namespace UiSessions { }
namespace UiStartup { }
namespace UninstallContracts { }
namespace UpdateChecks { }
namespace UpdateContracts { }
namespace UpdateWorkflow { }
namespace Updater { }
namespace UpdaterClient { }
namespace UpdaterCommands { }
namespace UpdaterContracts { }
namespace UpdaterErrors { }
namespace UpdaterFiles { }
namespace UpdaterHost { }
namespace UpdaterLaunch { }
namespace Updates { }
namespace Updates.Installer { }
namespace UrlFiltering { }
namespace UrlFiltering.Firefly { }
namespace UrlFiltering.Requests { }
namespace UrlFilteringConfiguration { }
namespace UrlFilteringModel { }
namespace UrlFilteringPolicyModel { }
namespace UrlSchemaCleanup { }
namespace UserAccess { }
namespace UserIdentity { }
namespace UserNameResolution { }
namespace UserProfileClient { }
namespace UserProfileContracts { }
namespace UserProfileHost { }
namespace UserProfileHosting { }
namespace UserProfileMigration { }
namespace UserProfileSids { }
namespace UserProfileStorage { }
namespace UserProfileSync { }
namespace UserProfiles { }
namespace UserSessions { }
namespace UserSettings { }
namespace Validate { }
namespace ValueConverterContracts { }
namespace ValueProviders { }
namespace ValueSources { }
namespace VersionModels { }
namespace ViewModel.Interfaces.BaseInterfaces { }
namespace ViewModelContracts { }
namespace Vpn.Connection { }
namespace Vpn.Events { }
namespace Vpn.MtuFix { }
namespace Vpn.Protocols { }
namespace Vpn.Wifi.Service { }
namespace VpnClient { }
namespace VpnClient.Connection { }
namespace VpnClientApi { }
namespace VpnConnection { }
namespace VpnConnectionControl { }
namespace VpnConnectionEvents { }
namespace VpnConnectorContract { }
namespace VpnContracts { }
namespace VpnControl { }
namespace VpnControlBase { }
namespace VpnControllers { }
namespace VpnCore.Endpoint { }
namespace VpnCore.Network { }
namespace VpnCore.Results { }
namespace VpnCore.Sessions { }
namespace VpnCore.Status { }
namespace VpnEvents { }
namespace VpnExtensions { }
namespace VpnFramework { }
namespace VpnHostBridge { }
namespace VpnHostConnection { }
namespace VpnHostEvents { }
namespace VpnHostIpc { }
namespace VpnHostLifecycle { }
namespace VpnHostService { }
namespace VpnHosting { }
namespace VpnKillSwitch { }
namespace VpnNetworking { }
namespace VpnRouting { }
namespace VpnSdpClient { }
namespace VpnService { }
namespace VpnService2 { }
namespace VpnServiceContracts { }
namespace VpnServiceInterface { }
namespace VpnServices { }
namespace VpnSetup { }
namespace VpnStateAwaiting { }
namespace VpnStateDelegates { }
namespace VpnStateEvents { }
namespace VpnStateFilters { }
namespace VpnStatusReporting { }
namespace VpnStatusSnapshot { }
namespace WebApiBindings { }
namespace WebFiltering { }
namespace WebRequests { }
namespace WgHost.Tunnel { }
namespace WifiIpcService { }
namespace WifiScanning { }
namespace WifiScanning2 { }
namespace WifiSecurity { }
namespace WifiSecurityMonitor { }
namespace WifiSecurityMonitoring { }
namespace WifiSettingsMessages { }
namespace WindowDiagnostics { }
namespace WindowPositioning { }
namespace WindowsServiceHost { }
namespace WireGuard.Control { }
namespace WireGuardFactories { }
namespace WireGuardHealth { }
namespace WireGuardHealthCheckContracts { }
namespace WireGuardHealthChecks { }
namespace WireGuardHealthContracts { }
namespace WireGuardInterop { }
namespace WireGuardLog { }
namespace WireGuardService { }
namespace WireGuardTunnel { }
namespace WireGuardTunnelService { }
namespace WireGuardTunnels { }
namespace WireGuardVpn { }
namespace WireguardState { }
namespace WireguardTunnels { }
namespace WlanComControl { }
namespace WlanInterop { }
namespace WlanNetworks { }
namespace Workflow { }
namespace WpfTopNotification { }
namespace Yarkon.Agent.Client { }
namespace YarkonAgent { }
namespace YarkonChannels { }
namespace YarkonClient { }
namespace YarkonConnector { }
namespace YarkonEvents { }
namespace YarkonGrpc { }
namespace Zenrora { }
namespace Zenrora.Cli.Commands { }
namespace Zenrora.Cli.Ipc { }
namespace Zenrora.Cli.Utils { }
namespace Zenrora.CrossSolution { }
namespace Zenrora.CrossSolution.Enrichment { }
namespace Zenrora.CrossSolution.Logging { }
namespace Zenrora.CrossSolution.Misc { }
namespace Zenrora.Extensions { }
namespace Zenrora.Helpers { }
namespace Zenrora.Languages.Resources { }
namespace Zenrora.Route { }
namespace Zenrora.SelfProtection { }
namespace Zenrora.SelfProtection.Common { }
namespace Zenrora.SelfProtection.Common.Throttler { }
namespace Zenrora.SelfProtection.Config { }
namespace Zenrora.SelfProtection.Events { }
namespace Zenrora.SelfProtection.Events.Aggregation { }
namespace Zenrora.SelfProtection.Events.Constants { }
namespace Zenrora.SelfProtection.Events.Enrichers { }
namespace Zenrora.SelfProtection.Events.Filtering { }
namespace Zenrora.SelfProtection.Events.Helpers { }
namespace Zenrora.SelfProtection.Events.Models { }
namespace Zenrora.SelfProtection.Events.Throttle { }
namespace Zenrora.SelfProtection.FileSystemProtection { }
namespace Zenrora.SelfProtection.ProcessProtection { }
namespace Zenrora.SelfProtection.RegistryProtection { }
namespace Zenrora.Service { }
namespace Zenrora.Service.Implementation.FixDisabledIPv6 { }
namespace Zenrora.TB { }
namespace Zenrora.Updater.Certificates { }
namespace Zenrora.Updater.Migration { }
namespace Zenrora.Updater.Services { }
namespace Zenrora.View.Helpers { }
namespace Zenrora.VpnHost { }
namespace Zenrora.WgHost { }
namespace Zenrora.WireGuard.API { }
namespace Zenrora.WireGuard.API.Entities { }
namespace Zenrora.WireGuard.API.Native { }
namespace Zenrora.WireGuard.API.exceptions { }
namespace Zenrora.Yarkon.Proto { }
namespace Zenrora.Yarkon.Proto.Agent.V1 { }
namespace ZipArchiving { }
namespace agent_plap_helper.plap_installer { }
namespace api { }
namespace d2YUZArg7MeSuO5YdRb { }
namespace events { }
namespace interfaces { }
namespace m647Ne5NNB5oKVrp1TK { }
namespace nfapinet { }
namespace pm.api { }
namespace pm.api.impl { }
namespace pm.api.interfaces { }
namespace pm.api.interop { }
namespace sdpv2 { }
namespace sdpv2.api { }
namespace sdpv2.api.constants { }
namespace sdpv2.api.interfaces { }
namespace sdpv2.api.model { }
namespace sdpv2.api.model.events { }
namespace sdpv2.api.support.interfaces { }
namespace sdpv2.utils { }
namespace tcNx7MSOxloBQOZaYYV { }
namespace tornevio { }
namespace tornevio.library_loader { }
namespace tornevio.library_loader.Exceptions { }
namespace xEMf5DrW0ei0VyweGkU { }
namespace xdrevBackDcpXMW95Zp { }
