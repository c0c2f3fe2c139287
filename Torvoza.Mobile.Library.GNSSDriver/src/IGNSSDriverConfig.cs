/*
 * Driver selection settings: the transport, its parameters as an untyped object, and the receiver
 * driver kind.
 */
namespace Torvoza.Mobile.Library.GNSSDriver
{
    public interface IGNSSDriverConfiguration
    {
        GNSSDriverConnectionType ConnectedThrough { get; set; }
        object ConnectionParameters { get; set; }   
        GNSSDriverReceiverType DriverType { get; set; }
    }
}
