namespace IdentityProviders
{
    /// <summary>
    /// Supplies the user id, tenant id and installation id of the signed-in user.
    /// </summary>
    public interface IIdentityProvider
    {
        bool TryGetSessionIds(out string userId, out string tenantId, out string installationId);
    }
}
