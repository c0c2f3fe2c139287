using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Newtonsoft.Json.Linq;

using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Common;

namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    [XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class AboutPage : ContentPage, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Get-only and not assigned in the constructor; ShowInstallDate and ShowMemory both depend
		/// on it.
		/// </summary>
		public bool IsDev { get; }
        private bool HaveInstallDate { get; set; }

		/// <summary>
		/// Has no change notification, so bindings read it only once. This works because
		/// HaveInstallDate is set before BindingContext is assigned.
		/// </summary>
		public bool ShowInstallDate { get => this.IsDev && this.HaveInstallDate; }
        public bool ShowMemory { get => this.IsDev; }

        private bool m_HasIOSInAppLicense = false;
        /// <summary>
        /// The setter raises PropertyChanged so bound views update when the license task sets it
        /// later from a main-thread callback.
        /// </summary>
        public bool HasIOSInAppLicense
        {
            get => m_HasIOSInAppLicense;
            set
            {
                this.m_HasIOSInAppLicense = value;
                OnPropertyChanged();
            }
        }

        private bool m_IOSInAppAnomaly = false;

        /// <summary>
        /// Raises PropertyChanged like HasIOSInAppLicense. It is set only on iOS, when the license
        /// data and the stored purchase state disagree.
        /// </summary>
        public bool IOSInAppAnomaly
        {
            get => m_IOSInAppAnomaly;
            set
            {
                this.m_IOSInAppAnomaly = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shared singletons. The license task uses webManager for the request and collectManager
        /// for the client account status.
        /// </summary>
        private readonly WebServicesManager webManager = WebServicesManager.Instance();
        private readonly CollectManager collectManager = CollectManager.Instance();
        Torvoza.Mobile.Application.EZCollector.Settings.Application AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton();

        public AboutPage ()
        {
            // Resolves the platform-specific implementation registered with DependencyService.
            VersionAndBuildInfo versionAndBuildService = DependencyService.Get<VersionAndBuildInfo>();

            // Set before InitializeComponent and before BindingContext, so the first binding pass
            // sees the final value.
            this.HaveInstallDate = versionAndBuildService.HaveBuildDate();

            InitializeComponent();

            this.BindingContext = this;

            if (this.HaveInstallDate)
            {
                this.buildDate.Text = versionAndBuildService.GetBuildDate();
            }
            else
            {
                this.buildDate.Text = "-";
            }

            // Joins the two numbers with a dot, for example version "3.2" and build "41" give
            // "3.2.41".
            this.versionAndBuild.Text = versionAndBuildService.GetVersionNumber() + "." + versionAndBuildService.GetBuildNumber();

            // Get amount of memory in use.
            this.memoryUsed.Text = string.Format("{0:F1} MB", GC.GetTotalMemory(true) / 1048576.0);

            // Get Copyright
            System.Reflection.AssemblyCopyrightAttribute copyright = System.Attribute.GetCustomAttribute(System.Reflection.Assembly.GetExecutingAssembly(), typeof(System.Reflection.AssemblyCopyrightAttribute), false) as System.Reflection.AssemblyCopyrightAttribute;

            if (copyright is object)
            {
                int index = copyright.Copyright.IndexOf("TorraNia");
                if (index == -1)
                {
                    this.labelCopyright.Text = copyright.Copyright;
                }
                else
                {
                    string substring = copyright.Copyright.Substring(0, index);
                    this.labelCopyright.Text = substring + Language.Login_Copyright;
                }
            }

            // Get the number of purchased licenses
            _ = Task.Run(async () =>
            {
                // The accumulators live outside the loop so the main-thread closures below capture
                // their final values.
                int nbLicenses = 0;
                bool appleLicenseAvailable = false;
                bool isDemo = false;
                bool isUnlimited = false;
                // The task runs on a thread-pool thread, so every view change is posted to the
                // main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    activeLicencesActivityIndicator.IsVisible =
                    activeLicencesActivityIndicator.IsRunning = true;
                });
                try
                {
                    // Send request to web services to retrieve the licenses
                    WebServiceResponse response = await webManager.GetSubscriptionsForClient();
                    if (response.IsSuccess())
                    {
                        // If the data is not a JArray, no label text is set, but the finally block
                        // still hides the indicator.
                        if (response.Data is JArray json)
                        {
                            foreach (JObject jObject in json)
                            {
                                // An entry missing any of the three keys is skipped. A token that
                                // cannot convert to int throws, which jumps to the catch block and
                                // leaves the label unchanged.
                                if (jObject.TryGetValue("LicenseSource", out JToken source) &&
                                    jObject.TryGetValue("LicenseType", out JToken type) &&
                                    jObject.TryGetValue("Count", out JToken count))
                                {
                                    // We are interested in the "premium" licenses only
                                    int licenseType = (int)type;
                                    // Only entries whose type is Premium are counted; other types
                                    // fall through without effect.
                                    LicenseSourceEnum licenseSource = (LicenseSourceEnum)(int)source;
                                    if (licenseType == (int)LicenseTypeEnum.Premium)
                                    {
                                        if (licenseSource == LicenseSourceEnum.Demo)
                                        {
                                            isDemo = true;
                                            // Demo ends the scan at once, so any counts gathered
                                            // from earlier entries are not shown.
                                            break;
                                        }
                                        else if (licenseSource == LicenseSourceEnum.Unlimited)
                                        {
                                            isUnlimited = true;
                                            // Unlimited also stops the scan, so at most one of
                                            // isDemo and isUnlimited is ever true.
                                            break;
                                        }
                                        else if (licenseSource == LicenseSourceEnum.Pomme)
                                        {
                                            appleLicenseAvailable = true;
                                            // Entries with the Pomme source both add to the total
                                            // and set appleLicenseAvailable. For example, Pomme 2
                                            // plus Stripe 3 gives 5 with the flag set.
                                            nbLicenses += (int)count;
                                        }
                                        else if (licenseSource == LicenseSourceEnum.Stripe)
                                        {
                                            nbLicenses += (int)count;
                                        }
                                    }
                                }
                            }
                            // Display precedence is demo, then unlimited, then the summed count.
                            if (isDemo)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    activeLicencesLabel.Text = Language.Setting_About_DemoLicense;
                                });
                            }
                            else if (isUnlimited)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    activeLicencesLabel.Text = Language.Setting_About_UnlimitedLicense;
                                });
                            }
                            else
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    activeLicencesLabel.Text = string.Format("{0:d}", nbLicenses);
                                    // A zero count is shown in red.
                                    if (nbLicenses == 0)
                                    {
                                        activeLicencesLabel.TextColor = Color.FromHex("#FF3333");
                                    }
                                    if (Device.RuntimePlatform == global::Xamarin.Forms.Device.iOS)
                                    {
                                        if (appleLicenseAvailable)
                                        {
                                            this.HasIOSInAppLicense = true;
                                        }
                                        // Flags the case where there is no Pomme license and a
                                        // zero count, yet the last stored Apple purchase status is
                                        // Active and the client account is not Paid.
                                        if (!appleLicenseAvailable && nbLicenses == 0 && AppSettings.LastApplePurchaseStatus == ApplePurchaseStatusEnum.Active && collectManager.ClientAccountStatus != ClientStatus.Paid)
                                        {
                                            this.IOSInAppAnomaly = true;
                                        }
                                    }
                                });
                            }
                        }
                    }
                    else
                    {
                        // A failed response shows "?" instead of a number.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            activeLicencesLabel.Text = "?";
                        });
                    }
                }
                catch (Exception)
                {
                    // Just catch the exception.
                }
                finally
                {
                    // Runs on success, failure and exception alike, so the indicator never stays
                    // spinning.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        activeLicencesActivityIndicator.IsVisible =
                        activeLicencesActivityIndicator.IsRunning = false;
                    });
                }
            });

        }

		/// <summary>
		/// The help path includes the localized Https_LCID segment, so the support page opens in
		/// the UI language.
		/// </summary>
		private async void Help_Tapped(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Browser.OpenAsync(new System.Uri("https://cloud.example/" + Language.Https_LCID + "/support/"));
        }

        /// <summary>
        /// Opens the privacy policy page in the system browser.
        /// </summary>
        private async void Privacy_Tapped(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Browser.OpenAsync(new System.Uri("https://workspace.example/Client/PrivacyPolicy_EN.html"));
        }

        /// <summary>
        /// Opens the standard end-user license terms page.
        /// </summary>
        private async void Terms_Tapped(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Browser.OpenAsync(new System.Uri("https://www.apple.com/legal/internet-services/itunes/dev/stdeula/"));
        }

        /// <summary>
        /// Opens the feature-request feedback page.
        /// </summary>
        private async void Feedback_Tapped(object sender, EventArgs e)
        {
            await Xamarin.Essentials.Browser.OpenAsync(new System.Uri("https://feedback.example/collect-features-requests/"));
        }
	}
}
