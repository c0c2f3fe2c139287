namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// An account that logged in on this device, as the credentials service keeps it.
    /// </summary>
    public class OnPOZAccount
    {
        public string UserName { get; set; } = ""; // The e-mail typed at login.
        public string Password { get; set; } = ""; // Kept even without RememberMe: the offline login compares with it.
        public bool RememberMe { get; set; }
        /// <summary>
        /// -1 means no user or no client. IsValid rejects it, so a new account stays invalid until
        /// a successful login fills both ids.
        /// </summary>
        public int UserId { get; set; } = -1;
        public int ClientId { get; set; } = -1;
        public string ClientGuid { get; set; } = "";
        public string FullName { get; set; } = "";
        public string AccessToken { get; set; } = "";

        /// <summary>
        /// True when the account names a user of a client, as a successful login on the server saved it.
        /// </summary>
        public bool IsValid()
        {
            // Whitespace-only user names also fail.
            return !string.IsNullOrWhiteSpace(UserName) && UserId >= 0 && ClientId >= 0;
        }
    }
}
