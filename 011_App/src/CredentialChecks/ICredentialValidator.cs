/*
 * Declares one boolean check of a string value against an integer flags argument.
 */
namespace CredentialChecks
{
    public interface ICredentialValidator
    {
        bool ValidateCredentials(string value, int flags);
    }
}
