/*
 * Describes each GNSS device offered for selection: how it connects, its receiver type and model,
 * and the Bluetooth, network, serial or playback-file details for that connection. It raises
 * property-change notifications so a bound list can refresh its text and color. HasPostProcessing
 * and DescriptionTextColor are computed and have no setters, so the ReceiverType and Available
 * setters raise their change events instead.
 */
using Torvoza.Mobile.Library.Bluetooth;
using Torvoza.Mobile.Library.FileAccess;
using Torvoza.Mobile.Library.GNSSDriver;
using Xamarin.Forms;

namespace Torvoza.Mobile.Application.EZCollector.ViewModels.Settings
{
  public class PlayBackFileInfo 
  {
    public FileAccessor_FolderEnum MainFolder { get; set; }
    public string SubFolder { get; set; }
    public string FileName { get; set; }
  }

  /// <summary>
  /// This class is used to show a list of devices in the device 
  /// selector page.
  /// </summary>
  public class GNSSDriverInfo : System.ComponentModel.INotifyPropertyChanged
  {
    public GNSSDriverConnectionType ConnectionType { get; set; }

    private GNSSDriverReceiverType m_ReceiverType;
    public GNSSDriverReceiverType ReceiverType {
      get { return m_ReceiverType; }
      set {
        m_ReceiverType = value;
        // Only HasPostProcessing is notified here, not ReceiverType itself, so bindings to
        // ReceiverType do not refresh when it changes.
        OnPropertyChanged("HasPostProcessing");
      }
    }

    public GNSSDeviceModel DeviceModel { get; set; }

    public string ImageFilename { get; set; } = "";

    private string m_Description = "";
    public string Description {
      get => m_Description;
      set {
        m_Description = value;
        OnPropertyChanged("Description");
      }
    }

    public BluetoothDeviceInfo BTInfo { get; set; }
    public NetworkDeviceInfo NetworkInfo { get; set; }
    public SerialDeviceInfo SerialInfo { get; set; }

    public PlayBackFileInfo PlaybackInfo { get; set; }

    private bool m_Available = true;
    public bool Available {
      get => m_Available;
      set {
        m_Available = value;
        OnPropertyChanged("Available");
        OnPropertyChanged("DescriptionTextColor");
      }
    }

    /// <summary>
    /// Compares the enum's numeric value, so a type of 99 gives false and 100 or above gives true.
    /// </summary>
    public bool HasPostProcessing { get => (int)ReceiverType >= 100; }
    public Color DescriptionTextColor {
      get => Available ? Color.Black : Color.LightGray;
    }
    
    /// <summary>
    /// Starting with an empty delegate keeps the event non-null, so OnPropertyChanged can invoke it
    /// with no subscribers and no null check.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = delegate { };
    void OnPropertyChanged(string propertyName) => PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
  }
}
