/*
 * Declares an availability check, a connection label and an Auth0 client id.
 */
namespace App.Sso.Contracts
{
    public interface IConnectionInfoProvider
    {
        bool IsAvailable();
        string GetConnectionLabel();
        string GetAuth0ClientId();
    }
}
