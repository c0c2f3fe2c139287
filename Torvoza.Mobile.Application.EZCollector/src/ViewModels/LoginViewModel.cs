/*
 * Drives the sign-in screen and its popup variant. It validates the typed e-mail and password,
 * calls the login web service, reads the returned JSON, stores credentials and hands the account
 * to CollectManager before navigating. When the server cannot be reached, a stored account with a
 * matching password can be opened offline. CheckLatestVersionAndMaintenance fills MinimalVersion,
 * which DoLogin uses to refuse builds older than the server's minimum, and it also builds the
 * bulleted notices for the user. Results reach the view through LoginStatus, which raises
 * OnLoginStatusChanged on every assignment, and through alerts shown via the navigator cast to
 * ICollectorAlertMessage.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Input;
using Torvoza.Common.Pomme;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Web;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
    internal class LoginViewModel : ViewModelBase
    {
        /// <summary>
        /// Shared singletons for web calls, the collect session and the app settings.
        /// </summary>
        private readonly WebServicesManager WebManager = WebServicesManager.Instance();
        private readonly CollectManager Manager = CollectManager.Instance();
        private readonly Torvoza.Mobile.Application.EZCollector.Settings.Application m_AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton();

        /// <summary>
        /// The same object also serves as ICollectorAlertMessage; "Main" and "Pop" are the targets
        /// passed to its NavigateTo.
        /// </summary>
        private readonly ICollectorNavigation m_Navigator;
        private readonly ICollectorAlertMessage m_AlertMessage;

        private string m_strUserEmail = "";
        private string m_strPWD = "";
        private LoginStatusInfoEnum m_LoginStatus;
        private bool m_boIsLoading = false;
        /// <summary>
        /// Built from the installed build as the version number, a dot, then the build number.
        /// ServerVersion and MinimalVersion stay default-constructed until
        /// CheckLatestVersionAndMaintenance parses the server's values.
        /// </summary>
        private readonly EZVersion CurrentVersion;
        private EZVersion ServerVersion;
        private EZVersion MinimalVersion;
        private bool m_RememberMe = false;
        /// <summary>
        /// Every change to its spans is posted to the main thread.
        /// </summary>
        private FormattedString m_MessagesForUser = new FormattedString();

        public event EventHandler OnLoginStatusChanged;

        //
        // Constructor(s)
        //
        public LoginViewModel(ICollectorNavigation navigateTo)
        {
            // Both login commands run the same routine; popup mode changes where a successful
            // login navigates and whether offline login is offered.
            this.LoginCommand = new Command(async () => await DoLogin(popupMode: false));
            this.PopupLoginCommand = new Command(async () => await DoLogin(popupMode: true));
            this.ForgotPasswordCommand = new Command(async () => await SendForgotPasswordRequest());
            this.GoToAppStoreCommand = new Command(() => DependencyService.Get<IOpenAppStore>().Open());
            this.GoToOnPozComCommand = new Command(async () => await Browser.OpenAsync($"https://cloud.collector.example/{Resources.Language.Https_LCID}"));
            // From a popup page, the popup is closed before the ForceLogOut message is sent.
            this.ForceLogoutCommand = new Command(async () =>
            {
                if (navigateTo is PopupPage)
                    await m_Navigator.NavigateTo("Pop");
                MessagingCenter.Send(this, "ForceLogOut");
            });

            // Store our navigation abtraction
            m_Navigator = navigateTo;
            m_AlertMessage = navigateTo as ICollectorAlertMessage;

            VersionAndBuildInfo versionAndBuildInfo = DependencyService.Get<VersionAndBuildInfo>();
            this.CurrentVersion = new EZVersion(versionAndBuildInfo.GetVersionNumber() + "." + versionAndBuildInfo.GetBuildNumber());
            this.ServerVersion = new EZVersion();
            this.MinimalVersion = new EZVersion();

            try
            {
                // Prefills the form in the background from the last stored account. The password
                // is restored only when that account chose RememberMe, and on a popup page that
                // then starts a login without user input.
                Task.Factory.StartNew(async () =>
                {
                    var accountInfo = await CredentialsService.GetLastAccount(); //might not be the same user !!!
                    if (null != accountInfo && accountInfo.IsValid())
                    {
                        this.UserEmail = accountInfo.UserName;
                        this.RememberMe = accountInfo.RememberMe;
                        this.Password = "";
                        if (accountInfo.RememberMe)
                        {
                            this.Password = accountInfo.Password;
                            if (navigateTo is PopupPage)
                            {
                                //login like the expired popup... the user filled a pwd but may never see the License Notice
                                await DoLogin(popupMode: true);
                            }
                        }
                    }
                });
            }
            catch (Exception) { }
        }

        //
        // Properties
        //
        public bool IsLatest { get; }

        /// <summary>
        /// The event is raised on every assignment, even when the value is unchanged, so repeated
        /// identical statuses still reach listeners.
        /// </summary>
        public LoginStatusInfoEnum LoginStatus
        {
            get => m_LoginStatus;
            set
            {
                SetProperty(ref m_LoginStatus, value);
                OnLoginStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsLoading
        {
            get => m_boIsLoading;
            set => SetProperty(ref m_boIsLoading, value);
        }

        public string UserEmail
        {
            get => m_strUserEmail;
            set => SetProperty(ref m_strUserEmail, value);
        }

        public string Password
        {
            get => m_strPWD;
            set => SetProperty(ref m_strPWD, value);
        }

        /// <summary>
        /// Not stored here; read from CollectManager on each access.
        /// </summary>
        public string UserName => Manager.UserName;

        public bool RememberMe
        {
            get => m_RememberMe;
            set => SetProperty(ref m_RememberMe, value);
        }

        public FormattedString MessagesForUser
        {
            get => m_MessagesForUser;
            set => SetProperty(ref m_MessagesForUser, value);
        }

        public ICommand LoginCommand { get; set; }
        public ICommand PopupLoginCommand { get; set; }
        public ICommand ForgotPasswordCommand { get; set; }
        public ICommand GoToAppStoreCommand { get; set; }
        public ICommand GoToOnPozComCommand { get; set; }
        public ICommand ForceLogoutCommand { get; set; }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, each setting its own status:
        /// empty e-mail, malformed e-mail, empty password, then a build below the server minimum.
        /// Only after these does the status become waiting and the loading flag go up; the finally
        /// block clears the flag on every path.
        /// </summary>
        private async Task DoLogin(bool popupMode = false)
        {
            if (UserEmail == string.Empty)
            {
                LoginStatus = LoginStatusInfoEnum.loginNoEMail;
                return;
            }

            if (!System.Text.RegularExpressions.Regex.IsMatch(UserEmail, @".+@.+\..+"))
            {
                LoginStatus = LoginStatusInfoEnum.loginInvalidEMail;
                return;
            }

            if (Password == string.Empty)
            {
                LoginStatus = LoginStatusInfoEnum.loginNoPassword;
                return;
            }

            if (CurrentVersion < this.MinimalVersion)
            {
                // This offers the app store instead of logging in; choosing cancel returns with
                // the status unchanged.
                bool boRetry = await m_AlertMessage.DisplayAlertMessage($"{Language.Alert_GenericWarning}", Language.Login_NeedsNewVersion,
                                                          $"{Language.Login_Download}", $"{Language.Alert_GenericCancel}");
                if (boRetry)
                {
                    DependencyService.Get<IOpenAppStore>().Open();
                }
                return;
            }

            LoginStatus = LoginStatusInfoEnum.loginWaitingServerResponse;

            IsLoading = true;

            try
            {
                var webResponse = await WebManager.Login(UserEmail, Password);

                if (webResponse.IsSuccess())
                {
                    // Store user name and password
                    try
                    {
                        // delete our account for this user, we may have the same password for the new username though !!!
                        await CredentialsService.DeleteCredentialsForUser(UserEmail);

                        // Save
                        bool canProceed = true;
                        JObject ReturnedData = (JObject)webResponse.Data;
                        if (ReturnedData.TryGetValue("ClientStatus", out JToken clientStatus))
                        {
                            // An inactive or suspended client blocks login. On iOS, an expired
                            // subscription found in the stored purchase receipt selects
                            // loginExpiredApple instead of loginExpired.
                            if ((int)clientStatus == (int)Torvoza.Common.ClientStatus.Inactive || (int)clientStatus == (int)Torvoza.Common.ClientStatus.Suspended)
                            {
                                bool specialCaseAppleSubscription = false;

                                if (Device.RuntimePlatform == Device.iOS)
                                {
                                    PommeReceipt receipt = await CredentialsService.GetAppleReceipt();

                                    if (receipt != null && AppleReceiptUtils.GetPurchaseStatusFromReceipt(receipt) == ApplePurchaseStatusEnum.Expired)
                                    {
                                        specialCaseAppleSubscription = true;
                                    }
                                }

                                if (specialCaseAppleSubscription)
                                {
                                    LoginStatus = LoginStatusInfoEnum.loginExpiredApple;
                                }
                                else
                                {
                                    LoginStatus = LoginStatusInfoEnum.loginExpired;
                                }

                                canProceed = false;
                            }
                        }
                        // UserId and ClientId are mandatory. Without them the reply counts as a
                        // server error, which replaces any expired status set above, and the popup
                        // is not closed.
                        if (ReturnedData.TryGetValue("UserInfo", out JToken userInfo) && ((JObject)userInfo).TryGetValue("UserId", out JToken userIDToken) && ReturnedData.TryGetValue("ClientId", out JToken clientIDToken))
                        {
                            string strClientGUID = "";
                            if (ReturnedData.TryGetValue("ClientGUID", out JToken clientGUIDToken))
                            {
                                strClientGUID = (string)clientGUIDToken;
                            }

                            // A missing RoleId is treated like the None role, so the user counts
                            // as deactivated.
                            if (((JObject)userInfo).TryGetValue("RoleId", out JToken role))
                            {
                                if ((int)role == (int)Torvoza.Common.UserRoleEnum.None)
                                {
                                    LoginStatus = LoginStatusInfoEnum.loginDeactivatedUser;
                                    canProceed = false;
                                }
                            }
                            else
                            {
                                LoginStatus = LoginStatusInfoEnum.loginDeactivatedUser;
                                canProceed = false;
                            }

                            // canProceed may already be false from the client-status check, so an
                            // expired client with a valid role still stops here.
                            if (canProceed) //must check this !!
                            {
                                int iUserID = (int)userIDToken;
                                int iClientID = (int)clientIDToken;
                                string strUserName = "";
                                if (((JObject)userInfo).TryGetValue("FirstName", out JToken first) && ((JObject)userInfo).TryGetValue("LastName", out JToken last))
                                {
                                    // The name is built only when both parts exist: FirstName "A"
                                    // and LastName "B" give "A B". Otherwise it stays empty.
                                    strUserName = $"{first} {last}";
                                }

                                string atToken = "";
                                // The access token sits inside the Token object under
                                // access_token; if either is absent, an empty token is saved.
                                if (ReturnedData.TryGetValue("Token", out JToken refreshToken))
                                {
                                    if (((JObject)refreshToken).TryGetValue("access_token", out JToken trueAT))
                                    {
                                        atToken = (string)trueAT;
                                    }
                                }

                                await CredentialsService.SaveCredentials(UserEmail, Password, iUserID, iClientID, strClientGUID, strUserName, RememberMe, atToken);

                                // Reads back the account just saved and hands it to CollectManager
                                // with offline mode off. A false result from SetClientAndUser is
                                // reported as a file access error.
                                OnPOZAccount accountInfo = await CredentialsService.GetLastAccount();
                                Manager.OfflineMode = false;
                                bool setClientUserOk = await Manager.SetClientAndUser(accountInfo);

                                if (setClientUserOk)
                                {
                                    // The login time is recorded only when the manager accepted
                                    // the account.
                                    m_AppSettings.DateOfLastLogin = DateTime.Now;
                                    // A popup closes itself and announces PopupLoginOk; the full
                                    // screen moves to the main page.
                                    if (popupMode)
                                    {
                                        await m_Navigator.NavigateTo("Pop");
                                        MessagingCenter.Send(this, "PopupLoginOk");
                                    }
                                    else
                                    {
                                        await m_Navigator.NavigateTo("Main");
                                    }
                                }
                                else
                                {
                                    LoginStatus = LoginStatusInfoEnum.loginFileAccessError;
                                }
                            }
                            // A popup whose login was refused keeps its status visible for two
                            // seconds, then closes and forces a logout.
                            if (!canProceed & popupMode)
                            {
                                await Task.Delay(2000);
                                await m_Navigator.NavigateTo("Pop");
                                MessagingCenter.Send(this, "ForceLogOut");
                            }
                        }
                        else
                        {
                            LoginStatus = LoginStatusInfoEnum.loginServerError;
                            return;
                        }
                    }
                    catch (Exception) { }
                }
                else
                {
                    // With no server response, offline use is offered only outside popup mode. It
                    // also needs a stored, valid account whose user name equals the typed e-mail;
                    // otherwise the status is no server response.
                    if (webResponse.LocalErrorCode == SyncErrorEnum.NO_RESPONSE)
                    {
                        OnPOZAccount lastUserAccount = await CredentialsService.GetAccountForUser(UserEmail);
                        if ((null != lastUserAccount) && lastUserAccount.IsValid() && UserEmail == lastUserAccount.UserName && !popupMode)
                        {
                            //If offline mode is possible, ask user if he wants to use it
                            LoginStatus = LoginStatusInfoEnum.loginIdle;
                            bool boRetry = await m_AlertMessage.DisplayAlertMessage($"{Language.Alert_GenericTitle}", Language.Login_OfflineMode, $"{Language.Alert_GenericOK}", $"{Language.Alert_GenericCancel}");
                            if (boRetry)
                            {
                                //verify password (server response might be invalid because we have been disconnected)
                                if (Password == lastUserAccount.Password)
                                {
                                    // Offline mode is switched on before SetClientAndUser receives
                                    // the stored account.
                                    Manager.OfflineMode = true;
                                    bool setClientUserOk = await Manager.SetClientAndUser(lastUserAccount);
                                    if (setClientUserOk)
                                    {
                                        await m_Navigator.NavigateTo("Main");
                                    }
                                    else
                                    {
                                        LoginStatus = LoginStatusInfoEnum.loginFileAccessError;
                                    }

                                    // Credentials are saved again with the stored ids and token
                                    // even when SetClientAndUser failed, taking the display name
                                    // from CollectManager.
                                    await CredentialsService.SaveCredentials(UserEmail, Password, lastUserAccount.UserId, lastUserAccount.ClientId, lastUserAccount.ClientGuid, Manager.UserName, RememberMe, lastUserAccount.AccessToken);
                                }
                                else
                                {
                                    LoginStatus = LoginStatusInfoEnum.loginInvalidUserPassword;
                                }
                            }
                        }
                        else
                        {
                            LoginStatus = LoginStatusInfoEnum.loginNoServerResponse;
                        }

                    }
                    else if (webResponse.HttpCode != System.Net.HttpStatusCode.OK)
                    {
                        // HTTP codes map to statuses: 401 means wrong credentials, 429 too many
                        // requests, and 403 has its own status. Any other non-OK code is a server
                        // error, and so is an OK code on a failed response.
                        if (webResponse.HttpCode == HttpStatusCode.Unauthorized)
                        {
                            LoginStatus = LoginStatusInfoEnum.loginInvalidUserPassword;
                        }
                        else if (webResponse.HttpCode == (HttpStatusCode)429)
                        {
                            LoginStatus = LoginStatusInfoEnum.loginError429;
                        }
                        else if (webResponse.HttpCode == HttpStatusCode.Forbidden)
                        {
                            LoginStatus = LoginStatusInfoEnum.loginError403;
                        }
                        else
                        {
                            LoginStatus = LoginStatusInfoEnum.loginServerError;
                        }
                    }
                    else
                    {
                        LoginStatus = LoginStatusInfoEnum.loginServerError;
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// There is no separate empty check here, so an empty e-mail fails the pattern and reports
        /// an invalid address. After the user confirms in an alert, the request is sent. The
        /// outcome (success, 429, 403 or anything else) becomes a single message in a second alert.
        /// </summary>
        private async Task SendForgotPasswordRequest()
        {
            LoginStatus = LoginStatusInfoEnum.loginIdle;

            if (!System.Text.RegularExpressions.Regex.IsMatch(UserEmail, @".+@.+\..+"))
            {
                LoginStatus = LoginStatusInfoEnum.loginInvalidEMail;
                return;
            }

            if (await m_AlertMessage.DisplayAlertMessage($"{Language.Alert_GenericTitle}", string.Format(Language.Login_ResetPassword, UserEmail), $"{Language.Alert_GenericOK}", $"{Language.Alert_GenericCancel}"))
            {
                IsLoading = true;
                var webResponse = await WebManager.ForgotPassword(this.UserEmail);
                IsLoading = false;
                string strMsg;

                if (webResponse.IsSuccess())
                {
                    strMsg = string.Format(Language.Login_EmailSent, (UserEmail));
                }
                else if (webResponse.HttpCode == (HttpStatusCode)429)
                {
                    strMsg = $"{Language.WebAPI_Error429_TooManyRequests}";
                }
                else if (webResponse.HttpCode == HttpStatusCode.Forbidden)
                {
                    strMsg = $"{Language.Login_LockedOut}";
                }
                else
                {
                    strMsg = $"{Language.Login_ServerError}";
                }

                IsLoading = false;
                await m_AlertMessage.DisplayAlertMessage($"{Language.Alert_GenericTitle}", strMsg, $"{Language.Alert_GenericOK}", null);
            }
        }

        /// <summary>
        /// DoLogin's minimum-version gate has server data only after this has run. It clears
        /// earlier notices, then fetches version info keyed by platform name and, separately, the
        /// maintenance dates. A failed or malformed reply to either fetch just leaves its notice
        /// out.
        /// </summary>
        public async Task CheckLatestVersionAndMaintenance()
        {
            Device.BeginInvokeOnMainThread(() => MessagesForUser.Spans.Clear());

            //check version
            WebServiceResponse webResponse = await WebManager.GetLatestVersionInfo();
            if (webResponse.IsSuccess())
            {
                try
                {
                    JObject Result = (JObject)webResponse.Data;

                    string strOSKey;

                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        strOSKey = "Ios";
                    }
                    else if (Device.RuntimePlatform == Device.Android)
                    {
                        strOSKey = "Android";
                    }
                    else if (Device.RuntimePlatform == Device.UWP)
                    {
                        strOSKey = "UWP";
                    }
                    else
                    {
                        strOSKey = "None";
                    }

                    // The platform entry must hold both Latest and Minimal; if either is missing,
                    // neither version is updated.
                    if (Result.TryGetValue(strOSKey, out JToken OsObj))
                    {
                        if (((JObject)OsObj).TryGetValue("Latest", out JToken latestObj) && ((JObject)OsObj).TryGetValue("Minimal", out JToken minimalObj))
                        {
                            string strLatest = (string)latestObj;
                            string strMinimal = (string)minimalObj;

                            this.ServerVersion = new EZVersion(strLatest);
                            this.MinimalVersion = new EZVersion(strMinimal);


                            // An older build gets a bullet whose second span is underlined and
                            // opens the app store when tapped.
                            if (this.CurrentVersion < this.ServerVersion)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    MessagesForUser.Spans.Add(new Span() { Text = "• " + Resources.Language.Login_NewVersion1Of2 + " " });
                                    var link = new Span() { Text = Resources.Language.Login_NewVersion2Of2, TextDecorations = TextDecorations.Underline };
                                    link.GestureRecognizers.Add(new TapGestureRecognizer() { Command = GoToAppStoreCommand });
                                    MessagesForUser.Spans.Add(link);
                                });
                            }
                        }
                    }
                }
                catch (Exception) { }
            }

            //check maintenance window
            webResponse = await WebManager.GetMaintenanceInfo();
            if (webResponse.IsSuccess())
            {
                try
                {
                    JObject Result = (JObject)webResponse.Data;

                    if (Result.TryGetValue("Start", out JToken maintenanceStartObj) &&
                        Result.TryGetValue("End", out JToken maintenanceEndObj) &&
                        Result.TryGetValue("DisplayFrom", out JToken maintenanceDisplayObj))
                    {
                        // Each date is parsed on its own, and a value that fails to parse keeps
                        // the one already in the app settings. A string without an offset is read
                        // as UTC, and the parsed DateTime is returned converted to local time for
                        // the comparisons with DateTime.Now below.
                        if (DateTime.TryParse((string)maintenanceStartObj, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime startDateTime))
                        {
                            m_AppSettings.ServerMaintenanceStart = startDateTime;
                        }
                        if (DateTime.TryParse((string)maintenanceEndObj, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime endDateTime))
                        {
                            m_AppSettings.ServerMaintenanceEnd = endDateTime;
                        }
                        if (DateTime.TryParse((string)maintenanceDisplayObj, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTime displayDateTime))
                        {
                            m_AppSettings.ServerMaintenanceDisplay = displayDateTime;
                        }
                    }
                }
                catch (Exception) { }
            }

            // This uses the stored settings even when this fetch failed. Example: display from
            // 08:00, start at 12:00, end at 14:00. At 10:00 the upcoming notice shows, at 13:00
            // the in-progress notice shows, and at 07:00 or 15:00 nothing is added.
            if (DateTime.Now > m_AppSettings.ServerMaintenanceDisplay && DateTime.Now < m_AppSettings.ServerMaintenanceStart)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // A line break separates this bullet from any notice already in the spans.
                    if (MessagesForUser.Spans.Count > 0)
                    {
                        MessagesForUser.Spans.Add(new Span() { Text = System.Environment.NewLine });
                    }
                    MessagesForUser.Spans.Add(new Span() { Text = string.Format("• " + Resources.Language.Login_MaintenanceFuture, m_AppSettings.ServerMaintenanceStart.ToString("yyyy-MM-dd HH:mm"), m_AppSettings.ServerMaintenanceEnd.ToString("yyyy-MM-dd HH:mm")) });
                });
            }
            else if (DateTime.Now > m_AppSettings.ServerMaintenanceDisplay && DateTime.Now < m_AppSettings.ServerMaintenanceEnd)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (MessagesForUser.Spans.Count > 0)
                    {
                        MessagesForUser.Spans.Add(new Span() { Text = System.Environment.NewLine });
                    }
                    MessagesForUser.Spans.Add(new Span() { Text = string.Format("• " + Resources.Language.Login_MaintenanceNow, m_AppSettings.ServerMaintenanceEnd.ToString("yyyy-MM-dd HH:mm")) });
                });
            }
        }

        /// <summary>
        /// Passes the server choice straight to WebServicesManager.
        /// </summary>
        public void ChangeServer(string serverType)
        {
            WebManager.ChangeServer(serverType);
        }
    }
}
