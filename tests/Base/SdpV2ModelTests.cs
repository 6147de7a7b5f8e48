using Newtonsoft.Json;
using sdpv2.api.constants;
using sdpv2.api.model.events;
using Xunit;

namespace Tests.Base;

public class SdpV2ModelTests
{
    [Fact]
    public void StateChangedEventIsReadFromTheEngineJson()
    {
        string json = "{\"state\":{\"current_state\":4,\"data\":{\"error_description\":\"bad version\",\"error_type\":\"fatal_invalid_app_version\"}}}";

        var evt = JsonConvert.DeserializeObject<StateChangedEvent>(json);
        var error = evt.state.data.ToObject<ErrorStateData>();

        Assert.Equal(4, evt.state.current_state);
        Assert.Equal(ErrorType.FatalInvalidAppVersion, error.ErrorTypeValue);
        Assert.Equal(ErrorSeverity.Fatal, error.Severity);
        Assert.True(error.IsFatal);
    }

    [Fact]
    public void StateIsRequired()
    {
        Assert.Throws<JsonSerializationException>(() => JsonConvert.DeserializeObject<StateChangedEvent>("{}"));
    }

    [Fact]
    public void ErrorTokensAreClassifiedByPrefix()
    {
        Assert.Equal(ErrorSeverity.Config, ErrorTypes.SeverityOf("config_invalid_payload"));
        Assert.Equal(ErrorType.Unknown, ErrorTypes.Parse("config_invalid_payload"));
        Assert.Equal(ErrorSeverity.Unknown, ErrorTypes.SeverityOf("Fatal_x"));
    }

    [Fact]
    public void NativeStatusCodesMapOntoStatuses()
    {
        Assert.Equal(SdpV2Status.Ok, SdpV2Statuses.FromHResult(HRESULT.SDPV2_S_OK));
        Assert.Equal(SdpV2Status.BadState, SdpV2Statuses.FromHResult(HRESULT.SDPV2_E_BAD_STATE));
        Assert.Equal(SdpV2Status.Unknown, SdpV2Statuses.FromHResult(unchecked((int)0x80004005)));
        Assert.True(SdpV2Statuses.IsRefusedBeforeDial(SdpV2Statuses.FromHResult(HRESULT.SDPV2_E_NOT_INITIALIZED)));
        Assert.False(SdpV2Statuses.IsSuccess(SdpV2Statuses.FromHResult(HRESULT.SDPV2_E_ALREADY_CONNECTED)));
    }
}
