using System.Collections.Generic;
using Torvoza.Mobile.Library.GNSSDriver;

namespace Torvoza.Mobile.Application.EZCollector.GNSS
{
    public class GNSSDevice
    {
        public GNSSDeviceModel Id { get; set; }

        public string Model { get; private set; }

        public GNSSDriverReceiverType PostProcessDriverType { get; private set; }

        public GNSSDriverReceiverType BaseDriverType { get; private set; }

        public bool HasPostProcessing
        {
            get { return PostProcessDriverType != GNSSDriverReceiverType.Driver_Undefined; }
        }

        public bool IsAvailableInIOS { get; private set; }

        public System.Collections.Generic.List<string> KeywordsForDescription { get; private set; } = new List<string>();

        public GNSSDevice(GNSSDeviceModel _Id)
        {
            Id = _Id;
            BaseDriverType = GNSSDriverReceiverType.Driver_NMEA;
            switch (_Id)
            {
                case GNSSDeviceModel.NMEAGeneric:
                    Model = "NMEA compatible";
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_Undefined;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.EOS_ARROW:
                    Model = "EOS Arrow";
                    KeywordsForDescription.Add("arrow");
                    KeywordsForDescription.Add("eos gnss");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_ARROW;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.JUNIPER_GEODE:
                    Model = "Juniper Geode";
                    KeywordsForDescription.Add("geode");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_ARROW;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.DALNOFEN:
                    Model = "Dalnofen compatible";
                    KeywordsForDescription.Add("hemi");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_ARROW;
                    IsAvailableInIOS = false;
                    break;
                case GNSSDeviceModel.ONPOZ_SUBX:
                    Model = "OnPOZ SubX";
                    KeywordsForDescription.Add("sub-x");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_OnPOZX;
                    IsAvailableInIOS = false;
                    break;
                case GNSSDeviceModel.GENEQ_SXBLUE:
                    Model = "Geneq SXblue";
                    KeywordsForDescription.Add("sxblue");
                    KeywordsForDescription.Add("isxblue");
                    KeywordsForDescription.Add("geneq");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_ARROW;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.SEPTENTRIO_AltusNR3:
                    Model = "Septentrio Altus NR3";
                    KeywordsForDescription.Add("altus");
                    KeywordsForDescription.Add("nr3");
                    KeywordsForDescription.Add("septentrio");
                    BaseDriverType = GNSSDriverReceiverType.Driver_SEPTENTRIO;
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_Septentrio_AltusNR3;
                    IsAvailableInIOS = false;
                    break;
                case GNSSDeviceModel.BADELF_FLEX:
                    Model = "Bad Elf Flex";
                    KeywordsForDescription.Add("bad elf flex");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_BadElf_uBlox;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.BADELF_GNSS_SURVEYOR:
                    Model = "Bad Elf GNSS Surveyor";
                    KeywordsForDescription.Add("bad elf g");
                    KeywordsForDescription.Add("bad elf gps");
                    KeywordsForDescription.Add("bad elf gnss");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_BadElf_NovatelOEM;
                    IsAvailableInIOS = true;
                    break;
                case GNSSDeviceModel.CHCNAV_I73:
                    Model = "CHCNav i73";
                    KeywordsForDescription.Add("gnss-");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_CHCNAV_i73;
                    IsAvailableInIOS = false;
                    break;
                case GNSSDeviceModel.UBLOX:
                    Model = "UBloxM8 compatible";
                    KeywordsForDescription.Add("ublox");
                    PostProcessDriverType = GNSSDriverReceiverType.Driver_UBLOX_Raw;
                    IsAvailableInIOS = false;
                    break;
            }
        }
    }

}
