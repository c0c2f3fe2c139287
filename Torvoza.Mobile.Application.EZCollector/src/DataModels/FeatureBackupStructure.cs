/*
 * Holds one history item and one session item together as a single feature backup record.
 */
namespace Torvoza.Mobile.Application.EZCollector.DataModels
{
    public class FeatureBackupStructure
    {
        public HistoryItem History { get; set; }
        public SessionItem Session { get; set; }
    }
}
