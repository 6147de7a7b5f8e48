namespace DorlaTor.Core.Ipc.Service;

/// <summary>
/// How the current user signed in.
/// </summary>
public enum LoginType
{
    None = 0,
    NotDefined,
    Unknown,
    NoLogin,
    Login,
    UserLogin,
    UserCredentials,
    AutoLogin,
    AutoLoginWithSid,
    AutoMode,
    Implicit,
    ImplicitLogin,
    ImplicitToken,
    WithImplicitToken,
    LoginWithImplicitToken,
    UserPasswordImplicitLogin,
    LoginWithAuth0Token,
    TokenFromAutoSignInStorage,
    LoginWithWindowsPassword,
    SignInWithWindowsCredentials,
    Sso,
    SsoLogin,
    SilentSso,
    SAML,
    Mfa,
    Intune,
    InviteLink,
    PreLogin,
    Cancelled,
    DisConnect
}
