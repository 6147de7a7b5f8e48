/*
 * Sets and reads the current environment, tenant and user IDs, with setters returning success as a
 * bool. It also reads the most recent environment, tenant and SID.
 */
namespace ConfigManagerApi.Identity
{
    public interface IIdentityManager
    {
        bool setEnvironment(string environment);
        bool setTenantId(string tenantId);
        bool setUserId(string userId);
        string getEnvironment();
        string getTenantId();
        string getUserId();
        string getRecentEnvironment();
        string getRecentTenantId();
        string getRecentSid();
    }
}
