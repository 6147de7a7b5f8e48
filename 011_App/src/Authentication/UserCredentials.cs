/*
 * Holds a user name, password and domain as plain strings behind paired getters and setters;
 * nothing is validated or transformed, so whatever is set, null included, is returned as given.
 */
namespace Authentication
{
    public class UserCredentials
    {
        private string userName;

        private string password;

        private string domain;

        public string GetUserName()
        {
            return userName;
        }

        public void SetUserName(string value)
        {
            userName = value;
        }

        public string GetPassword()
        {
            return password;
        }

        public void SetPassword(string value)
        {
            password = value;
        }

        public string GetDomain()
        {
            return domain;
        }

        public void SetDomain(string value)
        {
            domain = value;
        }
    }
}
