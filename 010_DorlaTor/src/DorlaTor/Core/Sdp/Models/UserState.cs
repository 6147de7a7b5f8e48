namespace DorlaTor.Core.Sdp.Models
{
    /// <summary>
    /// The signed-in user as the service reports it.
    /// </summary>
    public class UserState
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Email { get; set; }
    }
}
