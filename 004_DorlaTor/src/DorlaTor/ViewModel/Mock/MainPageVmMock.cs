/*
 * Subclass of MainPageVm that makes its inherited state and methods reachable from tests through
 * public members ending in "Mock". Two properties wrap inherited state and raise change
 * notifications under their own mock names. The constructor passes null and false for the base
 * class's last two parameters. Most methods simply forward arguments and results, while the
 * status-update mock first replaces the locations collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Data;
using DorlaTor.Core.Ipc.Model;
using DorlaTor.Core.Vpn;
using DorlaTor.ViewModel.DependenciesManagers;

namespace DorlaTor.ViewModel.Mock;

public class MainPageVmMock : MainPageVm
{
    /// <summary>
    /// A mutable static field, unlike the two constant properties below. A test that changes it
    /// affects every instance.
    /// </summary>
    public static int PAGE_HOME_MOCK = 0;
    public int PAGE_SETTINGS_MOCK => 2;
    public int PAGE_STATISTICS_MOCK => 4;

    /// <summary>
    /// Reads and writes the inherited canConnect. The notification is raised under "canConnectMock"
    /// and only when the value actually changes.
    /// </summary>
    public bool canConnectMock
    {
        get
        {
            return canConnect;
        }
        set
        {
            if (canConnectMock == value)
                return;
            
            canConnect = value;
            this.RaisePropertyChanged("canConnectMock");
        }
    }

    public ObservableCollection<LocationVm> LocationsVmMock
    {
        get
        {
            return LocationsVm;
        }
        set
        {
            // ObservableCollection does not override Equals, so this is a reference check.
            // Assigning the same instance does nothing, but a different collection with the same
            // items still raises a notification.
            if (Equals(LocationsVmMock, value)) return;
            LocationsVm = value;
            RaisePropertyChanged("LocationsVmMock");
        }
    }
    
    
    public MainPageVmMock(VpnNetworks vpnNetworks, ExternalDependenciesManager externalDependenciesManager,
        StaticDependenciesManager staticDependenciesManager,
        InternalDependenciesManager internalDependenciesManager) :
        base(vpnNetworks, externalDependenciesManager, staticDependenciesManager,
            internalDependenciesManager, null, false)
    {
    }
    
    /// <summary>
    /// LocationsVm is replaced with an empty collection first, so the status update runs with no
    /// existing locations in the list.
    /// </summary>
    public void MockStatusChangedUpdateConnectionStatus(LocationVm locVm, VPNConnectionState newState, string privateIp, TimeSpan duration)
    {
        LocationsVm = new ObservableCollection<LocationVm>();
        StatusChangedUpdateConnectionStatus(locVm, newState, privateIp, duration);
    }
    
    public void InitMock()
    {
        Init();
    }
    
    public void ConnectImplMock()
    {
        // Passes the fixed string "ConnectImplMock" as ConnectImpl's argument.
        ConnectImpl("ConnectImplMock");
    }
    
    public void InitCommandsMock()
    {
        InitCommands();
    }
    
    public void OnWinServiceConnectedOrReconnectedImplMock(bool reconnected)
    {
       OnWinServiceConnectedOrReconnectedImpl(reconnected);
    }
    
    public string GetAdminConfirmationCodeMock(IConfirmationCodeService confirmationCodeService)
    {
        return GetAdminConfirmationCode(confirmationCodeService);
    }
    
    public CollectionViewSource Init_LocationsFilteredSourceMock()
    {
        return Init_LocationsFilteredSource();
    }
    
     public void LogAndShowConnectionErrorsOnUiIfNeededMock(AggregateException exception)
     {
         LogAndShowConnectionErrorsOnUiIfNeeded(exception);
     }
     
     public bool IsHarmlessConnectionExceptionMock(Exception exception)
     {
         return IsHarmlessConnectionException(exception);
     }
     
     public async Task UpdateImagesAsyncMock(IEnumerable<LocationVm> allUndeletedAndNew)
     {
         await UpdateImagesAsync(allUndeletedAndNew);
     }
     
     public void OnWinServiceDisconnectedMock(object sender, EventArgs args)
     {
         OnWinServiceDisconnected(sender, args);
     }
     
     public void UpdateLastConnectionsMock(LocationVm loc)
     {
         UpdateLastConnections(loc);
     }
}
