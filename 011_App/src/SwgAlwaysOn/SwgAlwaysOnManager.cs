/*
 * Turns on always-on SWG mode only when the cache shows SWG enabled and both the user id and the
 * tenant id are set. When it succeeds, it updates the session's tenant, reloads the SWG settings,
 * and reports the new state to the IAlveDor. It then flags the session manager and returns true.
 */
using NLog;
using DorlaTor.Core.SwgAlwaysOnCache;
using VpnServiceInterface;
using Sessions;
using SwgSettings;

namespace SwgAlwaysOn
{
	public class SwgAlwaysOnManager
	{
		private IAlveDor _alveDor;

		private static readonly Logger Log;

		private readonly SessionManager _sessionManager;

		private readonly CacheService _cacheService;

		private readonly ISwgSettings _swgSettings;

		public SwgAlwaysOnManager(IAlveDor alveDor, SessionManager sessionManager, CacheService cacheService, ISwgSettings swgSettings)
		{
			_alveDor = alveDor;
			_sessionManager = sessionManager;
			_cacheService = cacheService;
			_swgSettings = swgSettings;
		}

		public bool TryEnable()
		{
			// Each failed precondition returns false before any state is changed.
			if (!_cacheService.SwgEnabled)
			{
				Log.Info("SWG is disabled");
				return false;
			}
			if (string.IsNullOrEmpty(_cacheService.UserId) || string.IsNullOrEmpty(_cacheService.TenantId))
			{
				Log.Warn("SWG UserId/TenantId is empty");
				return false;
			}
			_sessionManager.UpdateTenant(_cacheService.TenantId, null);
			_swgSettings.Reload();
			// If _alveDor is null this call is skipped, but the session manager is still flagged.
			_alveDor?.SetSwgState(true, _cacheService.UserId, _cacheService.TenantId);
			_sessionManager.SetSwgAlwaysOn(true);
			return true;
		}

		static SwgAlwaysOnManager()
		{
			Log = LogManager.GetCurrentClassLogger();
		}
	}
}
