/*
 * Turns a login status into the localized message a login view displays through data binding.
 * Convert unboxes the bound value as the login status enum and returns the matching text from the
 * Language resources. The idle state and any status not listed return an empty string, so nothing
 * is shown. Converting back is not supported.
 */
using System;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.ViewModels;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.Views
{
    public class LoginStatusToMessageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast needs value to be a boxed login status; null or an unrelated type
            // throws here instead of producing empty text.
            switch ((LoginStatusInfoEnum)value)
            {
                case LoginStatusInfoEnum.loginIdle:
                    // Idle gives the same empty message as the fallback below, which clears the
                    // label.
                    return string.Empty;
                case LoginStatusInfoEnum.loginInvalidEMail:
                    return Language.Login_InvalidEMail;
                case LoginStatusInfoEnum.loginNoEMail:
                    return Language.Login_NoEMail;
                case LoginStatusInfoEnum.loginNoPassword:
                    return Language.Login_NoPassword;
                case LoginStatusInfoEnum.loginInvalidUserPassword:
                    return Language.Login_UnsuccesfulLogin;
                case LoginStatusInfoEnum.loginLoadingData:
                    return Language.Login_LoadData;
                case LoginStatusInfoEnum.loginNoServerResponse:
                    return Language.Login_NoConnection;
                case LoginStatusInfoEnum.loginServerError:
                    return Language.Login_ServerError;
                case LoginStatusInfoEnum.loginDeactivatedUser:
                    return Language.Login_DeactivatedUser;
                case LoginStatusInfoEnum.loginWaitingServerResponse:
                    return Language.Login_Connecting;
                case LoginStatusInfoEnum.loginFileAccessError:
                    return Language.Login_FileAccessError;
                case LoginStatusInfoEnum.loginExpired:
                    return Language.Login_ExpiredLicense;
                case LoginStatusInfoEnum.loginExpiredApple:
                    return Language.Login_ExpiredLicenseApple;
                // The rate-limit case reuses the shared Web API text rather than a Login_
                // resource.
                case LoginStatusInfoEnum.loginError429:
                    return Language.WebAPI_Error429_TooManyRequests;
                case LoginStatusInfoEnum.loginError403:
                    return Language.Login_LockedOut;
            }

            // A status with no case above, such as one added to the enum later, shows no message
            // instead of throwing.
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Text cannot be mapped back to a status, so this converter only suits bindings that
            // flow from the view model to the view.
            throw new NotSupportedException();
        }
    }
}
