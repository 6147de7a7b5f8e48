/*
 * Gathers three session identifiers from two sources, both required at construction, and reports
 * whether all three are usable.
 */
using System;
using DeviceState;
using Identity;
using DorlaTor.Core.SwgAlwaysOn;

namespace UserIdentity
{
    /// <summary>
    /// Supplies the user id and tenant id from the user configuration and the installation id from the
    /// service context.
    /// </summary>
    public sealed class UserIdentityProvider : IIdentityProvider
    {
        private readonly UserConfigManager _userConfigManager;
        private readonly IDeviceContextState _serviceContext;

        public UserIdentityProvider(
            UserConfigManager userConfigManager,
            IDeviceContextState serviceContext)
        {
            _userConfigManager = userConfigManager ?? throw new ArgumentNullException(nameof(userConfigManager));
            _serviceContext = serviceContext ?? throw new ArgumentNullException(nameof(serviceContext));
        }

        public bool TryGetSessionIds(out string userId, out string tenantId, out string installationId)
        {
            userId = _userConfigManager.UserConfig?.UserId;
            tenantId = _userConfigManager.UserConfig?.TenantId;
            installationId = _serviceContext.InstallationId;
            // The out values are assigned even when false is returned; a null UserConfig leaves
            // both user and tenant ids null, and any null or empty id makes the result false.
            return !string.IsNullOrEmpty(userId) && !string.IsNullOrEmpty(tenantId) && !string.IsNullOrEmpty(installationId);
        }
    }
}
