namespace App.Login
{
    /// <summary>
    /// What a sign-in does about the user the device is recorded for (EvaluateLoginDecision).
    /// </summary>
    public enum LoginDecision
    {
        SameUser,
        Proceed,
        SwitchRejected,
        Skip,
    }
}
