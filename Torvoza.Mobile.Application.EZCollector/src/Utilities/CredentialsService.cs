using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Pomme;
using Xamarin.Essentials;

namespace Torvoza.Mobile.Application.EZCollector.Utilities
{
    /// <summary>
    /// The accounts that logged in on this device, kept in the secure storage: one entry per e-mail, the e-mail of the last
    /// account saved, and the last Apple receipt validated by the server.
    /// </summary>
    public static class CredentialsService
    {
        private const string AccountKeyPrefix = "OnPOZAccount.";
        private const string LastAccountKey = "OnPOZLastAccount";
        private const string AppleReceiptKey = "OnPOZAppleReceipt";

        // The e-mail is the key, whatever the case the user typed it in.
        private static string AccountKey(string email) => AccountKeyPrefix + (email ?? "").Trim().ToLowerInvariant();

        /// <returns>The account saved last, or null when there is none</returns>
        public static async Task<OnPOZAccount> GetLastAccount()
        {
            try
            {
                // Any failure reading or parsing counts as having no account.
                string email = await SecureStorage.GetAsync(LastAccountKey);
                if (string.IsNullOrEmpty(email))
                {
                    return null;
                }

                // The stored e-mail is normalized again by AccountKey, so its case does not
                // matter.
                return await GetAccountForUser(email);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <returns>The account saved for this e-mail, or null when there is none</returns>
        public static async Task<OnPOZAccount> GetAccountForUser(string email)
        {
            try
            {
                // A blank e-mail would build the key of no user; it is answered as no account.
                if (string.IsNullOrWhiteSpace(email))
                {
                    return null;
                }

                string json = await SecureStorage.GetAsync(AccountKey(email));
                if (string.IsNullOrEmpty(json))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<OnPOZAccount>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static async Task DeleteCredentialsForUser(string email)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    return;
                }

                // The last-account pointer is only cleared when it names this same user.
                SecureStorage.Remove(AccountKey(email));

                string lastEmail = await SecureStorage.GetAsync(LastAccountKey);
                if (lastEmail != null && AccountKey(lastEmail) == AccountKey(email))
                {
                    SecureStorage.Remove(LastAccountKey);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Saves the account of this e-mail (replacing the one saved before) and makes it the last account.
        /// </summary>
        public static async Task SaveCredentials(string userName, string password, int userId, int clientId, string clientGuid, string fullName, bool rememberMe, string accessToken)
        {
            // A blank user name saves nothing and leaves the last account as it was.
            if (string.IsNullOrWhiteSpace(userName))
            {
                return;
            }

            // Nulls become empty texts, so the stored JSON never holds null for these fields.
            OnPOZAccount account = new OnPOZAccount
            {
                UserName = userName,
                Password = password ?? "",
                UserId = userId,
                ClientId = clientId,
                ClientGuid = clientGuid ?? "",
                FullName = fullName ?? "",
                RememberMe = rememberMe,
                AccessToken = accessToken ?? ""
            };

            try
            {
                // The account is written before the pointer. If the second write fails, the
                // account is saved but the previous last account stays last.
                await SecureStorage.SetAsync(AccountKey(userName), JsonConvert.SerializeObject(account));
                await SecureStorage.SetAsync(LastAccountKey, userName);
            }
            catch (Exception)
            {
            }
        }

        /// <returns>The last receipt the server validated, or null when there is none</returns>
        public static async Task<PommeReceipt> GetAppleReceipt()
        {
            try
            {
                string json = await SecureStorage.GetAsync(AppleReceiptKey);
                if (string.IsNullOrEmpty(json))
                {
                    return null;
                }

                // Invalid JSON or a failing Extract returns null through the catch below.
                return PommeReceipt.Extract(JObject.Parse(json));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <param name="json">The "PommeAnswer" object of the server's validation (v2/Pomme/Validate)</param>
        public static async Task SaveAppleReceipt(string json)
        {
            try
            {
                // A null or empty answer removes the stored receipt rather than storing an empty
                // one.
                if (string.IsNullOrEmpty(json))
                {
                    SecureStorage.Remove(AppleReceiptKey);
                }
                else
                {
                    await SecureStorage.SetAsync(AppleReceiptKey, json);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
