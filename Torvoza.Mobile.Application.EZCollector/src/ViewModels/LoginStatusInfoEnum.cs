/*
 * Login status codes in three groups separated by blank lines: 0 to 2, 3 to 4, and 5 to 14.
 */
namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    enum LoginStatusInfoEnum
    {
        loginIdle = 0,
        loginLoadingData = 1,
        loginWaitingServerResponse = 2,

        loginNoServerResponse = 3,
        loginServerError = 4,

        loginInvalidUserPassword = 5,
        loginInvalidEMail = 6,
        loginNoEMail = 7,
        loginNoPassword = 8,
        loginDeactivatedUser = 9,
        loginFileAccessError = 10,
        loginExpired = 11,
        loginExpiredApple = 12,
        /// <summary>
        /// The numbers 429 and 403 appear only in these names; the values are 13 and 14.
        /// </summary>
        loginError429 = 13,
        loginError403 = 14
    }
}
