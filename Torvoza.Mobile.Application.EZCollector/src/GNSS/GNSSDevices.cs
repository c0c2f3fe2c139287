/*
 * Describes each supported GNSS receiver model. A model has a display name, the receiver driver
 * types used for normal input and for post-processing, whether it is offered on iOS, and a set of
 * lowercase keywords. The constructor fills every property from one switch on the model value, so
 * each object is a fixed record built once per model.
 */
using System.Collections.Generic;
using Torvoza.Mobile.Library.GNSSDriver;

namespace Torvoza.Mobile.Application.EZCollector.GNSS
{
    public class GNSSDevice
    {
        /// <summary>
        /// Id is the only publicly settable property. Assigning it after construction does not
        /// rerun the switch, so Model, the driver types and the keywords keep the values of the
        /// original model.
        /// </summary>
        public GNSSDeviceModel Id { get; set; }

        public string Model { get; private set; }

        public GNSSDriverReceiverType PostProcessDriverType { get; private set; }

        public GNSSDriverReceiverType BaseDriverType { get; private set; }

        /// <summary>
        /// Derived on each read from PostProcessDriverType. Among the models in the constructor,
        /// only NMEACompatible sets ceNone, so this is false for that model alone.
        /// </summary>
        public bool HasPostProcessing
        {
            get { return PostProcessDriverType != GNSSDriverReceiverType.ceNone; }
        }

        public bool IsAvailableInIOS { get; private set; }

        /// <summary>
        /// Initialized inline so each instance owns a list before the constructor adds to it. The
        /// private setter prevents replacing the list, but callers can still change its contents.
        /// </summary>
        public System.Collections.Generic.List<string> KeywordsForDescription { get; private set; } = new List<string>();

        public GNSSDevice(GNSSDeviceModel _Id)
        {
            Id = _Id;
            // Every model starts with ceNMEA as its base driver, and only the Septentrio case
            // overrides it below.
            BaseDriverType = GNSSDriverReceiverType.ceNMEA;
            // A model value without a case leaves Model null, IsAvailableInIOS false, the keyword
            // list empty and PostProcessDriverType at the enum's default value.
            switch (_Id)
            {
                // The generic NMEA entry adds no keywords and has no post-processing driver.
                case GNSSDeviceModel.NMEACompatible:
                    Model = "NMEA compatible";
                    PostProcessDriverType = GNSSDriverReceiverType.ceNone;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.EOSArrow:
                    Model = "EOS Arrow";
                    KeywordsForDescription.Add("arrow");
                    KeywordsForDescription.Add("eos gnss");
                    // EOSArrow, JuniperGeode, DalnofenCompatible and SXblue all share the
                    // ceDalnofenPP post-processing driver; they differ only in name, keywords and
                    // iOS availability.
                    PostProcessDriverType = GNSSDriverReceiverType.ceDalnofenPP;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.JuniperGeode:
                    Model = "Juniper Geode";
                    KeywordsForDescription.Add("geode");
                    PostProcessDriverType = GNSSDriverReceiverType.ceDalnofenPP;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.DalnofenCompatible:
                    Model = "Dalnofen compatible";
                    KeywordsForDescription.Add("hemi");
                    PostProcessDriverType = GNSSDriverReceiverType.ceDalnofenPP;
                    IsAvailableInIOS = false;
                    break;
                case GNSSDeviceModel.SubX:
                    Model = "OnPOZ SubX";
                    KeywordsForDescription.Add("sub-x");
                    PostProcessDriverType = GNSSDriverReceiverType.ceSubXPP;
                    IsAvailableInIOS = false;
                    break;
                case GNSSDeviceModel.SXblue:
                    Model = "Geneq SXblue";
                    KeywordsForDescription.Add("sxblue");
                    KeywordsForDescription.Add("isxblue");
                    KeywordsForDescription.Add("geneq");
                    PostProcessDriverType = GNSSDriverReceiverType.ceDalnofenPP;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.Septentrio:
                    Model = "Septentrio Altus NR3";
                    KeywordsForDescription.Add("altus");
                    KeywordsForDescription.Add("nr3");
                    KeywordsForDescription.Add("septentrio");
                    BaseDriverType = GNSSDriverReceiverType.ceSeptentrioNMEA;
                    PostProcessDriverType = GNSSDriverReceiverType.ceSeptentrioPP;
                    IsAvailableInIOS = false;
                    break;
                case GNSSDeviceModel.BadElfFlex:
                    Model = "Bad Elf Flex";
                    KeywordsForDescription.Add("bad elf flex");
                    PostProcessDriverType = GNSSDriverReceiverType.ceBadElfFlexPP;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.BadElfSurveyor:
                    Model = "Bad Elf GNSS Surveyor";
                    KeywordsForDescription.Add("bad elf g");
                    KeywordsForDescription.Add("bad elf gps");
                    KeywordsForDescription.Add("bad elf gnss");
                    PostProcessDriverType = GNSSDriverReceiverType.ceBadElfSurveyorPP;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.CHCNAVi73:
                    Model = "CHCNav i73";
                    KeywordsForDescription.Add("gnss-");
                    PostProcessDriverType = GNSSDriverReceiverType.ceNovatelPP;
                    IsAvailableInIOS = false;
                    break;
                case GNSSDeviceModel.UBloxM8Compatible:
                    Model = "UBloxM8 compatible";
                    KeywordsForDescription.Add("ublox");
                    PostProcessDriverType = GNSSDriverReceiverType.ceUbloxM8PP;
                    IsAvailableInIOS = false;
                    break;
            }
        }
    }

}
