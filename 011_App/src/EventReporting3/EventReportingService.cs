/*
 * Serves IEventReportingSvc calls from other processes by passing each event straight to the
 * shared event reporter, and as a session listener keeps that reporter's user profile in step with
 * the session: the current profile is set when a session is starting and set to null when it ends.
 */
using System.Threading.Tasks;
using ProfileSync;
using DorlaTor.Agent.Analytics;
using DorlaTor.Core.EventReporter;
using DorlaTor.Core.InterProcessCommunication;
using DorlaTor.Core.NamedPipesIpc;
using SessionEvents;
using SessionModels;

namespace EventReporting3;

public class EventReportingService :
    IEventReportingSvc,
    ISessionListener
{
    private readonly YarkonEventReporter _eventReporter;
    private readonly UserProfileManager _userProfileManager;

    public EventReportingService(
        UserProfileManager userProfileManager,
        IServerCallInvoker serverCallInvoker,
        YarkonEventReporter eventReporter)
    {
        _eventReporter = eventReporter;

        _userProfileManager = userProfileManager;
        serverCallInvoker.RegisterCallHandler(typeof(IEventReportingSvc), this);
    }

    public Task ReportYarkonEvent(ReportingEvent evt)
    {
        _eventReporter.ReportEvent(evt);

        return Task.CompletedTask;
    }

    Task ISessionListener.OnSessionStarting(SettingsStore a)
    {
        _eventReporter.SetUserProfile(_userProfileManager.GetCurrentUserProfile());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Nothing to do here; the profile was already set in OnSessionStarting.
    /// </summary>
    Task ISessionListener.OnSessionStarted(SettingsStore data)
    {
        return Task.CompletedTask;
    }

    void ISessionListener.OnSessionEnded(SettingsStore a)
    {
        _eventReporter.SetUserProfile(null);
    }
}
