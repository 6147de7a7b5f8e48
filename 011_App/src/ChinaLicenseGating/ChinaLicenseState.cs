namespace ChinaLicenseStates
{
    /// <summary>
    /// Runtime China-license state: the cloud setting or the install parameter, and the window
    /// during which the license reads as missing. ChinaLicenseGate implements it.
    /// </summary>
    public interface ChinaLicenseState
    {
        bool IsChinaEnabled { get; }

        bool IsLicenseAllowed(bool? chinaLicense);

        bool MarkLicenseMissing();

        void MarkLicenseGranted();
    }
}
