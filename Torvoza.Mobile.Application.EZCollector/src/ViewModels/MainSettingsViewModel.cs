/*
 * Backs the main settings screen. It shows the settings and the selected project's alarm, unit,
 * mapping, geoid and GNSS-source values as display strings and bindable flags, and on iOS it
 * tracks the licence and Apple in-app subscription state. The Set* helpers rebuild the display
 * strings: SetAllValues runs all of them when the view model is built or a project's data is read,
 * and single helpers run when MessagingCenter reports changes from the alarm, measurement or GNSS
 * device pages. Boolean toggles write their changes through to the shared application settings
 * object. On iOS, Initialize subscribes to the in-app purchase manager and runs
 * CheckAllLicenseStatuses, which refreshes the Apple receipt state, reads the subscription summary
 * from the web service and sets the licence banner; purchase events revalidate the receipt with
 * the server and alert the user only after a buy or restore the user started.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Torvoza.Common.Dictionary;
using Torvoza.Common;
using Torvoza.Common.Project;
using Torvoza.Common.Pomme;
using Torvoza.Mobile.Application.EZCollector.DataManagement;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using Torvoza.Mobile.Application.EZCollector.Resources;
using Torvoza.Mobile.Application.EZCollector.Settings;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Application.EZCollector.Views.Settings;
using Torvoza.Mobile.Application.EZCollector.Web;
using Torvoza.Mobile.Include.Unit;
using Torvoza.Mobile.Library.GNSSDriver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels
{
  internal class MainSettingsViewModel : ViewModelBase
  {
    private readonly WebServicesManager WebManager = WebServicesManager.Instance();
    private readonly CollectManager Manager = CollectManager.Instance();
    private readonly FileManager m_FileManager = FileManager.Instance();
    /// <summary>
    /// Meters per international foot. Accuracy and antenna height are held in meters and divided by
    /// this for feet display, e.g. 1 m / 0.3048 ≈ 3.281 ft.
    /// </summary>
    private readonly double ONE_FEET_IN_METER = 0.3048;
    private string m_NeedLicenceMessage;
    private bool m_HasDemoOrExpiredLicence;

    private string m_SelectedProjectLabel = Language.Project_NoProjectSelected;
    private string m_InAppDebug;
    /// <summary>
    /// Set when the purchases page posts a buy or restore message, and cleared after each failed,
    /// deferred, purchased or restored transaction. It gates the result alert so that it only
    /// appears for an action the user started.
    /// </summary>
    private bool inAppUserPurchaseAction;
    private ICollectorAlertMessage m_AlertMessage;
    private readonly Torvoza.Mobile.Application.EZCollector.Settings.Application AppSettings;
    private string m_FeatureSyncLabel;
    private string m_MediaSyncLabel;
    private string m_MaxPDOP;
    private string m_MaxHDOP;
    private string m_MinSat;
    private string m_MinAccuracy;
    private string m_MotionSensibility;
    private string m_Units;
    private string m_AreaUnits;
    private string m_VerticalUnits;
    private string m_AntennaHeight;
    private string m_MappingName;
    private string m_GeoidName;
    private bool m_CellularDataEnabledOnOfflineMaps;
    private bool m_CellularDataEnabledOnMedia;
    private bool m_DeleteMediaAfterSync;
    private bool m_SpecialJpegNoCompressionMode;
    private bool m_CollectTrace;
    private bool m_UseRemovableStorage;
    private bool m_HasRemovableStorage;
    private bool m_CanChangeStorage;
    private bool m_AutoGNSSCollect;
    private bool m_AutoGNSSCollectLinePoly;
    private string m_SelectedGNSSSource = "";
    private bool m_ProjectLoaded;

    public string NeedLicenceMessage
    {
      get { return m_NeedLicenceMessage; }
      set { SetProperty(ref m_NeedLicenceMessage, value); }
    }

    public bool HasDemoOrExpiredLicence
    {
      get { return m_HasDemoOrExpiredLicence; }
      set { SetProperty(ref m_HasDemoOrExpiredLicence, value); }
    }

    public string InAppDebug
    {
      get { return m_InAppDebug; }
      set { SetProperty(ref m_InAppDebug, value); }
    }

    /// <summary>
    /// Wires the platform purchase manager's events to the handlers below and listens for the
    /// purchase page's buy and restore messages. The message handlers only raise the user-action
    /// flag; the transaction handler later reads it to decide whether to alert.
    /// </summary>
    private void InitializeInAppPurchasesNotifications()
    {
      DependencyService.Get<IInAppPurchaseManager>().ProductsFetched += ProjectPage_ProductsFetched;
      DependencyService.Get<IInAppPurchaseManager>().PurchaseTransactionDone += ProjectViewModel_PurchaseTransactionDone;
      DependencyService.Get<IInAppPurchaseManager>().ReceiptRefreshFailed += ProjectViewModel_ReceiptRefreshFailed;
      DependencyService.Get<IInAppPurchaseManager>().RestorePurchasesFailed += ProjectViewModel_RestorePurchasesFailed;
      MessagingCenter.Subscribe<InAppPurchasesPage>(
          this, "InAppPurchaseAction_Buy", (sender) =>
          {
            inAppUserPurchaseAction = true;
          });
      MessagingCenter.Subscribe<InAppPurchasesPage>(
          this, "InAppPurchaseAction_Restore", (sender) =>
          {
            inAppUserPurchaseAction = true;
          });
    }

    /// <summary>
    /// Sets the licence banner from the account status that CheckOnPOZClientStatus computed. A paid
    /// account hides the banner. Otherwise the banner is shown only to Admin users, with the
    /// expired text for DemoExpired or PaidExpired and the trial text for any other status. When
    /// the stored Apple status is Active or still waiting for validation, the receipt is checked
    /// with the server again to keep the recorded validation result current.
    /// </summary>
    private async Task UpdateLicenseMessage()
    {
      ClientStatus status = Manager.ClientAccountStatus;
      if (status == ClientStatus.Paid)
      {
        HasDemoOrExpiredLicence = false;
        return;
      }
      HasDemoOrExpiredLicence = Manager.UserRole == UserRoleEnum.Admin;
      if (status == ClientStatus.DemoExpired || status == ClientStatus.PaidExpired)
      {
        NeedLicenceMessage = Language.InAppPurchases_Expired;
      }
      else
      {
        NeedLicenceMessage = Language.InAppPurchases_TrialVersion;
      }
      if (AppSettings.LastApplePurchaseStatus == ApplePurchaseStatusEnum.Active || AppSettings.LastApplePurchaseStatus == ApplePurchaseStatusEnum.PurchasedReceiptPending)
      {
        AppSettings.LastAppleReceiptValidationStatus = await ValidateAppleReceiptWithServer();
      }
    }

    /// <summary>
    /// Asks the web service for the product list and passes every UniqueID it finds, plus the
    /// cached product JSON, to the platform purchase manager. Entries without UniqueID are skipped.
    /// Nothing is fetched when no ID is found or the data is not an array, and a parse exception is
    /// swallowed, so the screen goes on without products.
    /// </summary>
    private async Task GetAppleProducts()
    {
      WebServiceResponse response = await WebManager.GetAppleProducts();
      if (response.IsSuccess())
      {
        try
        {
          List<string> ids = new List<string>();
          if (response.Data is JArray)
          {
            foreach (JObject res in (JArray)response.Data)
            {
              if (res.TryGetValue("UniqueID", out JToken uidToken))
              {
                ids.Add((string)uidToken);
              }
            }
            if (ids.Count > 0)
            {
              DependencyService.Get<IInAppPurchaseManager>().FetchProducts(ids, AppSettings.AppleProducts);
            }
          }
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// Sends the device receipt to the server and maps the answer to a receipt status. Any of these
    /// yields Unknown: no receipt, a failed call, an answer missing either PommeAnswer or
    /// AssociatedToADifferentClient, or a parsing exception. Any nonzero receipt status number is
    /// cast straight to the enum.
    /// </summary>
    private async Task<AppleReceiptStatusEnum> ValidateAppleReceiptWithServer(bool isRestore = false)
    {
      string receipt = DependencyService.Get<IInAppPurchaseManager>().GetReceipt();
      if (receipt != null)
      {
        WebServiceResponse response = await WebManager.ValidateAppleReceipt(receipt, isRestore);
        if (response.IsSuccess())
        {
          try
          {
            JObject results = (JObject)response.Data;
            if (results.TryGetValue("PommeAnswer", out JToken resultsToken)
                && results.TryGetValue("AssociatedToADifferentClient", out JToken isAssociatedToADifferentClientToken))
            {
              PommeReceipt appleReceipt = PommeReceipt.Extract((JObject)resultsToken);
              bool isAssociatedToADifferentClient = (bool)isAssociatedToADifferentClientToken;
              // Status 0 is the only success path. It saves the server's receipt JSON, which
              // CheckAppleLicenseStatus reads back through CredentialsService.GetAppleReceipt, and
              // updates the last purchase status before choosing the valid result.
              if (appleReceipt.Status == 0)
              {
                await CredentialsService.SaveAppleReceipt(resultsToken.ToString());
                AppSettings.LastApplePurchaseStatus = AppleReceiptUtils.GetPurchaseStatusFromReceipt(appleReceipt);
                if (isAssociatedToADifferentClient)
                {
                  return AppleReceiptStatusEnum.ValidReceiptDifferentClient;
                }
                return AppleReceiptStatusEnum.ValidReceipt;
              }
              else
              {
                return (AppleReceiptStatusEnum)appleReceipt.Status;
              }
            }
          }
          catch (Exception)
          {
            return AppleReceiptStatusEnum.Unknown;
          }
        }
      }
      return AppleReceiptStatusEnum.Unknown;
    }

    /// <summary>
    /// Does anything only on iOS, and the order matters. The Apple status is refreshed first. The
    /// server summary then sets ClientAccountStatus, which UpdateLicenseMessage reads to decide the
    /// banner. Products are loaded only when the banner ends up shown.
    /// </summary>
    internal async Task CheckAllLicenseStatuses()
    {
      if (Device.RuntimePlatform == Device.iOS)
      {
        await CheckAppleLicenseStatus();
        await CheckOnPOZClientStatus();
        await UpdateLicenseMessage();
        if (HasDemoOrExpiredLicence)
        {
          await GetAppleProducts();
        }
      }
    }

    /// <summary>
    /// Derives ClientAccountStatus from the subscription summary. Only entries that carry
    /// LicenseSource, LicenseType and Duration are read, and only Mobile-type licences count: a
    /// Demo duration gives Demo and any other duration gives Paid. A later Mobile entry overwrites
    /// an earlier one, so Mobile/Demo followed by Mobile with another duration ends as Paid. With
    /// no Mobile entry the status becomes DemoExpired. A failed call or non-array data leaves the
    /// previous status untouched, and an exception stops processing before the DemoExpired
    /// fallback.
    /// </summary>
    private async Task CheckOnPOZClientStatus()
    {
      WebServiceResponse response = await WebManager.GetSubscriptionsSummary();
      if (response.IsSuccess())
      {
        try
        {
          if (response.Data is JArray)
          {
            bool isDemo = true;
            foreach (JObject res in (JArray)response.Data)
            {
              if (res.TryGetValue("LicenseSource", out JToken sourceToken) && res.TryGetValue("LicenseType", out JToken typeToken) && res.TryGetValue("Duration", out JToken durationToken))
              {
                LicenseTypeEnum licenceType = (LicenseTypeEnum)(int)typeToken;
                _ = (LicenseSourceEnum)(int)sourceToken;
                LicenseDurationEnum licenceDuration = (LicenseDurationEnum)(int)durationToken;
                if (licenceType == LicenseTypeEnum.Mobile)
                {
                  isDemo = false;
                  if (licenceDuration == LicenseDurationEnum.Demo)
                  {
                    Manager.ClientAccountStatus = ClientStatus.Demo;
                  }
                  else
                  {
                    Manager.ClientAccountStatus = ClientStatus.Paid;
                  }
                }
              }
            }
            if (isDemo)
            {
              Manager.ClientAccountStatus = ClientStatus.DemoExpired;
            }
          }
        }
        catch (Exception)
        {
        }
      }
    }

    /// <summary>
    /// A purchase still waiting for validation is sent to the server. Otherwise the purchase status
    /// is rebuilt locally from the stored receipt, and it stays as it is when no receipt is stored.
    /// </summary>
    private async Task CheckAppleLicenseStatus()
    {
      if (AppSettings.LastApplePurchaseStatus == ApplePurchaseStatusEnum.PurchasedReceiptPending)
      {
        AppSettings.LastAppleReceiptValidationStatus = await ValidateAppleReceiptWithServer();
      }
      else
      {
        PommeReceipt appleReceipt = await CredentialsService.GetAppleReceipt();
        if (appleReceipt != null)
        {
          AppSettings.LastApplePurchaseStatus = AppleReceiptUtils.GetPurchaseStatusFromReceipt(appleReceipt);
        }
      }
    }

    /// <summary>
    /// Starts the licence checks on a background task without awaiting them, so the property
    /// changes they cause are raised from that task.
    /// </summary>
    public override void OnResume()
    {
      base.OnResume();
      if (Device.RuntimePlatform == Device.iOS)
      {
        Task.Run(CheckAllLicenseStatuses);
      }
    }

    /// <summary>
    /// Caches the fetched products as JSON only when at least one came back. An empty fetch
    /// therefore keeps the previous cache, which GetAppleProducts passes to the next FetchProducts
    /// call.
    /// </summary>
    private void ProjectPage_ProductsFetched(object sender, ProductEventArgs e)
    {
      if (e.Products.Count > 0)
      {
        AppSettings.AppleProducts = JsonConvert.SerializeObject(e.Products);
      }
    }

    /// <summary>
    /// Handles each transaction update. Purchasing only records that state. Failed or deferred
    /// records the failure and drops the user-action flag. Purchased or restored marks the receipt
    /// as pending, then validates it on a background task. Any other state changes nothing.
    /// </summary>
    private void ProjectViewModel_PurchaseTransactionDone(object sender, TransactionEventArgs e)
    {
      // Only continue with Restored or Purchased states. 
      if (e.Transaction.TransactionState == Interfaces.ApplePaymentTransactionState.ApplePaymentTransactionStatePurchasing)
      {
        AppSettings.LastApplePurchaseStatus = ApplePurchaseStatusEnum.IsPurchasing;
        return;
      }
      if (e.Transaction.TransactionState == Interfaces.ApplePaymentTransactionState.ApplePaymentTransactionStateFailed
          || e.Transaction.TransactionState == Interfaces.ApplePaymentTransactionState.ApplePaymentTransactionStateDeferred)
      {
        AppSettings.LastApplePurchaseStatus = ApplePurchaseStatusEnum.PuchaseFailedOrDeferred;
        inAppUserPurchaseAction = false;
        return;
      }
      if (e.Transaction.TransactionState == Interfaces.ApplePaymentTransactionState.ApplePaymentTransactionStatePurchased
          || e.Transaction.TransactionState == Interfaces.ApplePaymentTransactionState.ApplePaymentTransactionStateRestored)
      {
        bool isRestore = e.Transaction.TransactionState == Interfaces.ApplePaymentTransactionState.ApplePaymentTransactionStateRestored;
        AppSettings.LastApplePurchaseStatus = ApplePurchaseStatusEnum.PurchasedReceiptPending;
        // The banner flag is cleared before validation runs, and it is not set back here if
        // validation fails.
        Task.Run(async () =>
        {
          HasDemoOrExpiredLicence = false;
          AppSettings.LastAppleReceiptValidationStatus = await ValidateAppleReceiptWithServer(isRestore);
          if (AppSettings.LastAppleReceiptValidationStatus == AppleReceiptStatusEnum.ValidReceipt
          || AppSettings.LastAppleReceiptValidationStatus == AppleReceiptStatusEnum.ValidReceiptDifferentClient)
          {
            if (inAppUserPurchaseAction)
            {
              string messageForUser = "";
              // Validation has just replaced LastApplePurchaseStatus from the receipt. Any value
              // other than Active leads to a message chosen from the server-side account status
              // instead.
              if (AppSettings.LastApplePurchaseStatus != ApplePurchaseStatusEnum.Active)
              {
                if (Manager.ClientAccountStatus == ClientStatus.Paid)
                {
                  messageForUser = Language.InAppPurchases_MessageActive;
                }
                else
                {
                  messageForUser = Language.InAppPurchases_MessageExpired;
                }
              }
              // Success!
              else if (AppSettings.LastAppleReceiptValidationStatus == AppleReceiptStatusEnum.ValidReceipt)
              {
                if (isRestore)
                {
                  messageForUser = Language.InAppPurchases_MessageRestored;
                }
                else
                {
                  // No popup
                }
              }
              // Subscription used on a different client
              else
              {
                messageForUser = Language.InAppPurchases_MessageDifferentClient;
              }
              // An empty message means a fresh valid purchase, which shows no popup. The alert is
              // dispatched to the main thread because this code runs on a background task.
              if (messageForUser != "")
              {
                Device.BeginInvokeOnMainThread(async () => await m_AlertMessage.DisplayAlertMessage("", messageForUser, Language.Alert_GenericOK, null));
              }
            }
          }
          // Cleared whatever the validation outcome, so a later transaction with no user action
          // shows no alert.
          inAppUserPurchaseAction = false;
        }
       );
      }
    }

    /// <summary>
    /// Shows the restore error alert directly and clears the user-action flag.
    /// </summary>
    private void ProjectViewModel_RestorePurchasesFailed(object sender, EventArgs e)
    {
      m_AlertMessage.DisplayAlertMessage("", Language.InAppPurchases_MessageRestoreError, Language.Alert_GenericOK, null);
      inAppUserPurchaseAction = false;
    }

    private void ProjectViewModel_ReceiptRefreshFailed(object sender, EventArgs e)
    {
    }

    private bool IsInCollectMode
    {
      get { return Manager.IsInCollectMode; }
    }

    /// <summary>
    /// True while the selected project has an open session and the configured GNSS driver type has
    /// a numeric value of 100 or more. CheckStorage blocks storage changes in that case.
    /// </summary>
    private bool IsCollectingRawGNSS
    {
      get {
        return Manager.MySelectedProject.SessionIsOpen
            && (int)AppSettings.GNSS.DriverType >= 100;
      }
    }

    public string MaxPDOP
    {
      get { return m_MaxPDOP; }
      set { SetProperty(ref m_MaxPDOP, value); }
    }

    public string MaxHDOP
    {
      get { return m_MaxHDOP; }
      set { SetProperty(ref m_MaxHDOP, value); }
    }

    public string MinSat
    {
      get { return m_MinSat; }
      set { SetProperty(ref m_MinSat, value); }
    }

    public string MinAccuracy
    {
      get { return m_MinAccuracy; }
      set { SetProperty(ref m_MinAccuracy, value); }
    }

    public string MotionSensibility
    {
      get { return m_MotionSensibility; }
      set { SetProperty(ref m_MotionSensibility, value); }
    }

    public string Units
    {
      get { return m_Units; }
      set { SetProperty(ref m_Units, value); }
    }

    public string AreaUnits
    {
      get { return m_AreaUnits; }
      set { SetProperty(ref m_AreaUnits, value); }
    }

    public string VerticalUnits
    {
      get { return m_VerticalUnits; }
      set { SetProperty(ref m_VerticalUnits, value); }
    }

    public string AntennaHeight
    {
      get { return m_AntennaHeight; }
      set { SetProperty(ref m_AntennaHeight, value); }
    }

    public string MappingName
    {
      get { return m_MappingName; }
      set { SetProperty(ref m_MappingName, value); }
    }

    public string GeoidName
    {
      get { return m_GeoidName; }
      set { SetProperty(ref m_GeoidName, value); }
    }

    public string FeatureSyncLabel
    {
      get { return m_FeatureSyncLabel; }
      set { SetProperty(ref m_FeatureSyncLabel, value); }
    }

    public string MediaSyncLabel
    {
      get { return m_MediaSyncLabel; }
      set { SetProperty(ref m_MediaSyncLabel, value); }
    }

    /// <summary>
    /// Writes through to the application settings only on a real change, then raises the binding
    /// notification. The toggles below follow the same pattern. During construction each value is
    /// read from the settings, so any write-back stores what was already there.
    /// </summary>
    public bool CellularDataEnabledOnOfflineMaps
    {
      get { return m_CellularDataEnabledOnOfflineMaps; }
      set
      {
        if (m_CellularDataEnabledOnOfflineMaps != value)
        {
          if (AppSettings != null)
          {
            AppSettings.UseCellularForOfflineMapsAndGeoids = value;
          }
        }
        SetProperty(ref m_CellularDataEnabledOnOfflineMaps, value); }
    }

    public bool CellularDataEnabledOnMedia
    {
      get { return m_CellularDataEnabledOnMedia; }
      set
      {
        if (m_CellularDataEnabledOnMedia != value)
        {
          if (AppSettings != null)
          {
            AppSettings.UseCellularForMedia = value;
          }
        }
        SetProperty(ref m_CellularDataEnabledOnMedia, value);
      }
    }

    public bool DeleteMediaAfterSync
    {
      get { return m_DeleteMediaAfterSync; }
      set 
      {
        if (m_DeleteMediaAfterSync != value)
        {
          if (AppSettings != null)
          {
            AppSettings.DeleteMediaAfterSync = value;
          }
        }
        SetProperty(ref m_DeleteMediaAfterSync, value);
      }
    }

    public bool SpecialJpegNoCompressionMode
    {
      get { return m_SpecialJpegNoCompressionMode; }
      set { 
        if (m_SpecialJpegNoCompressionMode != value)
        {
          if (AppSettings != null)
          {
            AppSettings.SpecialJpegNoCompressionMode = value;
          }
        }
        SetProperty(ref m_SpecialJpegNoCompressionMode, value); }
    }

    public bool CollectTrace
    {
      get { return m_CollectTrace; }
      set
      {
        if (m_CollectTrace != value)
        {
          if (AppSettings != null)
          {
            AppSettings.CollectTrace = value;
          }
        }
        SetProperty(ref m_CollectTrace, value);
      }
    }

    public bool UseRemovableStorage
    {
      get { return m_UseRemovableStorage; }
      set
      {
        if (m_UseRemovableStorage != value)
        {
          if (AppSettings != null)
          {
            AppSettings.UseRemovableStorage = value;
          }
        }
        SetProperty(ref m_UseRemovableStorage, value);
      }
    }

    public bool HasRemovableStorage
    {
      get { return m_HasRemovableStorage; }
      set { SetProperty(ref m_HasRemovableStorage, value); }
    }

    public bool CanChangeStorage
    {
      get { return m_CanChangeStorage; }
      set { SetProperty(ref m_CanChangeStorage, value); }
    }

    public bool AutoGNSSCollect
    {
      get { return m_AutoGNSSCollect; }
      set { 
        if (m_AutoGNSSCollect != value)
        {
          if (AppSettings != null)
          {
            AppSettings.AutoGNSSCollect = value;
          }
        }
        SetProperty(ref m_AutoGNSSCollect, value); }
    }

    public bool AutoGNSSCollectLinePoly
    {
      get { return m_AutoGNSSCollectLinePoly; }
      set
      {
        if (m_AutoGNSSCollectLinePoly != value)
        {
          if (AppSettings != null)
          {
            AppSettings.AutoGNSSCollectLinePoly = value;
          }
        }
        SetProperty(ref m_AutoGNSSCollectLinePoly, value);
      }
    }

    /// <summary>
    /// True whenever the app's package name differs, ignoring case, from the hard-coded release
    /// package name.
    /// </summary>
    public bool IsDev { get; } = !Xamarin.Essentials.AppInfo.PackageName.Equals("com.torvoza.onpozcollect", StringComparison.OrdinalIgnoreCase);

    public string SelectedProjectLabel
    {
      get { return m_SelectedProjectLabel; }
      set { SetProperty(ref m_SelectedProjectLabel, value); }
    }

    public bool ProjectLoaded
    {
      get { return m_ProjectLoaded; }
      set { SetProperty(ref m_ProjectLoaded, value); }
    }

    public string SelectedGNSSSource
    {
      get { return m_SelectedGNSSSource; }
      set { SetProperty(ref m_SelectedGNSSSource, value); }
    }

    /// <summary>
    /// Built on every read from the platform version service, e.g. version 2.1 and build 45 give
    /// "Version 2.1.45".
    /// </summary>
    public string CurrentVersion
    {
      get {
        VersionAndBuildInfo infos = DependencyService.Get<VersionAndBuildInfo>();
        return "Version " + infos.GetVersionNumber() + "." + infos.GetBuildNumber();
      }
    }

    public object CurrentInfo { get; private set; }

    /// <summary>
    /// Seeds the toggles from the settings object before wiring the listeners, then fills every
    /// display string for the project selected at that time. The project listener and the
    /// MessagingCenter subscriptions keep the labels current. A project ID of -1 is treated as no
    /// project and leaves the other display strings as they were.
    /// </summary>
    public MainSettingsViewModel(ICollectorAlertMessage alertMessage)
    {
      m_AlertMessage = alertMessage;
      AppSettings = Torvoza.Mobile.Application.EZCollector.Settings.Application.Singleton();
      CellularDataEnabledOnOfflineMaps = AppSettings.UseCellularForOfflineMapsAndGeoids;
      CellularDataEnabledOnMedia = AppSettings.UseCellularForMedia;
      DeleteMediaAfterSync = AppSettings.DeleteMediaAfterSync;
      CollectTrace = AppSettings.CollectTrace;
      AutoGNSSCollect = AppSettings.AutoGNSSCollect;
      AutoGNSSCollectLinePoly = AppSettings.AutoGNSSCollectLinePoly;
      UseRemovableStorage = AppSettings.UseRemovableStorage;
      Manager.MySelectedProject.OnProjectDataRead += (object sender, EventArgs e) =>
      {
        if (Manager.MySelectedProject.ID == -1)
        {
          SelectedProjectLabel = Language.Project_NoProjectSelected;
          ProjectLoaded = false;
          return;
        }

        SelectedProjectLabel = Manager.MySelectedProject.Name;
        ProjectLoaded = true;
        SetAllValues();
      };
      // Alarm edits change the DOP, satellite and accuracy limits, so those labels are rebuilt and
      // the project parameters are saved to the project's XML file.
      MessagingCenter.Subscribe<AlarmDopEditView>
          (this, "AlarmChanged", async (sender) =>
          {
            SetMaxDOP();
            SetMinSat();
            SetMinAccuracy();

            await Manager.FileMngr.SaveProjectXmlFile(Manager.MySelectedProject.ID
                                                      , Manager.MySelectedProject.ProjectParameters
                                                      );

          });
      // A unit change also reformats accuracy and antenna height, which are converted to feet for
      // Imperial or USSurvey projects.
      MessagingCenter.Subscribe<MeasurementsView>
        (this, "MeasurementSettingsChanged", (sender) =>
        {
          SetUnits();
          SetAreaUnits();
          SetVerticalUnits();
          SetMinAccuracy();
          SetGeoidName();
          SetMappingName();
          SetAntennaHeight();
        });
      // Only the antenna height label is refreshed when just that value changed.
      MessagingCenter.Subscribe<MeasurementsView>
        (this, "AntennaHeightChanged", (sender) =>
        {
          SetAntennaHeight();
        });
      MessagingCenter.Subscribe<GNSSDevicePage>
        (this, "GNSSDeviceChanged", (sender) =>
        {
          SetGNSSDevice();
        });
      SetAllValues();
    }

    /// <summary>
    /// Replaces the alert presenter given to the constructor. On iOS it subscribes to purchase
    /// events before running the licence checks. Because it is async void, callers cannot await
    /// those checks.
    /// </summary>
    public async void Initialize(ICollectorAlertMessage alertMessage)
    {
      m_AlertMessage = alertMessage;
      if (Device.RuntimePlatform == Device.iOS)
      {
        InitializeInAppPurchasesNotifications();
        await CheckAllLicenseStatuses();
      }
    }

    /// <summary>
    /// Both DOP labels depend on the same DOP alarm. A null alarm shows "Off" for both; otherwise
    /// each limit gets one decimal, e.g. a PDOP max of 4 shows "4.0".
    /// </summary>
    private void SetMaxDOP()
    {
      if (Manager.MySelectedProject.ProjectParameters.Alarms.DOP == null)
      {
        MaxPDOP = "Off";
      }
      else
      {
        MaxPDOP = String.Format("{0:F1}", Manager.MySelectedProject.ProjectParameters.Alarms.DOP.PDOPMax);
      }

      if (Manager.MySelectedProject.ProjectParameters.Alarms.DOP == null)
      {
        MaxHDOP = "Off";
      }
      else
      {
        MaxHDOP = String.Format("{0:F1}", Manager.MySelectedProject.ProjectParameters.Alarms.DOP.HDOPMax);
      }
    }

    /// <summary>
    /// A null satellite alarm shows "Off"; otherwise the minimum count is shown as a plain number.
    /// </summary>
    private void SetMinSat()
    {
      if (Manager.MySelectedProject.ProjectParameters.Alarms.Satellites == null)
      {
        MinSat = "Off";
      }
      else
      {
        MinSat = String.Format("{0}", Manager.MySelectedProject.ProjectParameters.Alarms.Satellites.Min);
      }
    }

    /// <summary>
    /// Formats the horizontal accuracy alarm, held in meters, with as few decimals as it needs, up
    /// to two. Imperial and USSurvey projects are converted to feet and rounded to two decimals
    /// first. Metric values are not rounded first, so the F2 format trims them. Examples in meters:
    /// 3.0 gets no decimals, 1.5 gets one, and 0.123 keeps two and shows 0.12.
    /// </summary>
    private void SetMinAccuracy()
    {
      int decimals = 2;
      double acc = Manager.MySelectedProject.ProjectParameters.Alarms.HorizontalAccuracy.Max;

      bool isImperial = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial
        || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey;
      if (isImperial)
      {
        acc = acc / ONE_FEET_IN_METER;
        acc = Math.Round(acc, decimals);
      }
      // Whole numbers drop their decimals, values with a single decimal digit keep one, and all
      // others keep the starting count.
      if (acc % 1 == 0)
      {
        decimals = 0;
      }
      else if ((acc * 10) % 1 == 0)
      {
        decimals = 1;
      }
      MinAccuracy =
      (isImperial ? String.Format("{0:F" + decimals.ToString() + "} {1}", acc,
                                                      UnitFormatHelper.GetLengthUnitShort(Unit_Length.Feet))
      : String.Format("{0:F" + decimals.ToString() + "} {1}", acc,
                                                      UnitFormatHelper.GetLengthUnitShort(Unit_Length.Meter)));
    }

    /// <summary>
    /// Uses the same scheme as SetMinAccuracy for the antenna height setting, with up to three
    /// decimals. The height comes from the application settings, while the unit comes from the
    /// project. Examples: 1 m in an Imperial project becomes 3.28084 ft, rounds to 3.281 and shows
    /// three decimals; 1.25 m in a metric project shows two.
    /// </summary>
    private void SetAntennaHeight()
    {
      double height = AppSettings.AntennaHeightMeters;
      int decimals = 3;
      bool isImperial = Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial
        || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey;
      if (isImperial)
      {
        height = height / ONE_FEET_IN_METER;
        height = Math.Round(height, decimals);
      }
      if (height % 1 == 0)
      {
        decimals = 0;
      }
      else if ((height * 10) % 1 == 0)
      {
        decimals = 1;
      }
      else if ((height * 100) % 1 == 0)
      {
        decimals = 2;
      }
      AntennaHeight = (isImperial ? String.Format("{0:F" + decimals.ToString() + "} {1}", height,
                                                UnitFormatHelper.GetLengthUnitShort(Unit_Length.Feet))
      : String.Format("{0:F" + decimals.ToString() + "} {1}", height,
                                                UnitFormatHelper.GetLengthUnitShort(Unit_Length.Meter)));
    }

    /// <summary>
    /// The length unit label is feet for Imperial or USSurvey and meters otherwise.
    /// </summary>
    private void SetUnits()
    {
      Units = (Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.Imperial
      || Manager.MySelectedProject.ProjectParameters.Presentation.MeasureUnit == MeasureUnitDefinition.USSurvey)
      ? Language.MainSettings_Item_Foot
      : Language.MainSettings_Item_Meter;
    }

    /// <summary>
    /// Unknown is shown as square meters. None, and any value without a case, fall through to "?".
    /// </summary>
    private void SetAreaUnits()
    {
      switch (Manager.MySelectedProject.ProjectParameters.Presentation.AreaUnit)
      {
        case AreaUnitDefinition.None:
          break;
        case AreaUnitDefinition.Unknown:
        case AreaUnitDefinition.SquareMeter:
          AreaUnits = UnitFormatHelper.GetAreaUnitLongAndShort(Unit_Area.Meters_2);
          return;
        case AreaUnitDefinition.Hectare:
          AreaUnits = UnitFormatHelper.GetAreaUnitLongAndShort(Unit_Area.Hectare);
          return;
        case AreaUnitDefinition.SquareKilometer:
          AreaUnits = UnitFormatHelper.GetAreaUnitLongAndShort(Unit_Area.KM_2);
          return;
        case AreaUnitDefinition.SquareFoot:
          AreaUnits = UnitFormatHelper.GetAreaUnitLongAndShort(Unit_Area.Feet_2);
          return;
        case AreaUnitDefinition.SquareYard:
          AreaUnits = UnitFormatHelper.GetAreaUnitLongAndShort(Unit_Area.Yard_2);
          return;
        case AreaUnitDefinition.Acre:
          AreaUnits = UnitFormatHelper.GetAreaUnitLongAndShort(Unit_Area.Acre);
          return;
        case AreaUnitDefinition.SquareMile:
          AreaUnits = UnitFormatHelper.GetAreaUnitLongAndShort(Unit_Area.Miles_2);
          return;
      }
      AreaUnits = "?";
    }

    /// <summary>
    /// Only Imperial maps to feet here; USSurvey and every other value show meters.
    /// </summary>
    private void SetVerticalUnits()
    {
      VerticalUnits = Manager.MySelectedProject.ProjectParameters.Presentation.HeightUnit == MeasureUnitDefinition.Imperial
      ? Language.MainSettings_Item_Foot
      : Language.MainSettings_Item_Meter;
    }

    /// <summary>
    /// An absent mapping shows an empty name, whereas SetGeoidName shows the localized "none" text
    /// when there is no geoid.
    /// </summary>
    private void SetMappingName()
    {
      ReferenceSystemDefinition refsys = Manager.MySelectedProject.ProjectParameters.Presentation.Mapping;
      MappingName = (refsys != null) ? refsys.Name : "";
    }

    private void SetGeoidName()
    {
      GeoidDefinition geoid = Manager.MySelectedProject.ProjectParameters.Presentation.Geoide;
      GeoidName = (geoid != null) ? geoid.Name : Language.MainSettings_Item_Geoid_None;
    }

    /// <summary>
    /// Maps the configured connection type to its localized label. Any type without a case shows
    /// the "none" label.
    /// </summary>
    private void SetGNSSDevice()
    {
      switch (AppSettings.GNSS.ConnectionType)
      {
        case GNSSDriverConnectionType.ceInternalAPI:
          SelectedGNSSSource = Language.View_GNSSPosition_GNSSSource_Internal;
          break;
        case GNSSDriverConnectionType.ceBluetooth:
          SelectedGNSSSource = Language.View_GNSSPosition_GNSSSource_Bluetooth;
          break;
        case GNSSDriverConnectionType.ceNetwork:
          SelectedGNSSSource = Language.View_GNSSPosition_GNSSSource_Network;
          break;
        case GNSSDriverConnectionType.ceSerial:
          SelectedGNSSSource = Language.View_GNSSPosition_GNSSSource_Serial;
          break;
        case GNSSDriverConnectionType.cePlayback:
          SelectedGNSSSource = Language.View_GNSSPosition_GNSSSource_Playback;
          break;
        default:
          SelectedGNSSSource = Language.View_GNSSPosition_GNSSSource_None;
          break;
      }

    }
    /// <summary>
    /// Rebuilds every display string from the current settings and selected project. No step reads
    /// another step's output, so the order does not matter.
    /// </summary>
    public void SetAllValues()
    {
      SetGNSSDevice();
      SetMaxDOP();
      SetMinSat();
      SetMinAccuracy();
      SetUnits();
      SetAreaUnits();
      SetMappingName();
      SetGeoidName();
      SetAntennaHeight();
      SetVerticalUnits();
    }

    /// <summary>
    /// Storage can be changed only when neither collect mode nor raw GNSS collection is active.
    /// When the file manager reports no removable storage, both the setting and the toggle are
    /// forced to false.
    /// </summary>
    public void CheckStorage()
    {
      CanChangeStorage = !IsCollectingRawGNSS && !IsInCollectMode;
      HasRemovableStorage = m_FileManager.RemovableStorageIsAvailable;
      if (!HasRemovableStorage)
      {
        UseRemovableStorage = AppSettings.UseRemovableStorage = false;
      }
    }
  }
}
