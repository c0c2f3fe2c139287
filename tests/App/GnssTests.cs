using System.Collections.Generic;
using Torvoza.Mobile.Application.EZCollector.GNSS;
using Torvoza.Mobile.Library.GNSSDriver;
using Xunit;

namespace App.Tests
{
    // The app's GNSS rules that the job tests of the GNSS tab and receivers (tests/Start) do not take.
    public class GnssTests
    {
        /// <summary>
        /// The parser keeps reading the dictionary it was given, so changing an entry after
        /// Initialize changes the next solution type without a second Initialize.
        /// </summary>
        [Fact]
        public void TheDiffStatusOfAMockLocationIsTheGgaFixQuality()
        {
            // EOS receivers hand their fix to the phone as a mock location; diffStatus carries the GGA quality (4 RTK fixed, 5 RTK float)
            var parser = new MockLocationExtraParser();
            var extras = new Dictionary<string, string> { { "mockProvider", "EosGnss" }, { "diffStatus", "4" }, { "hrms", "0.012" } };

            Assert.True(parser.Initialize(extras));
            Assert.Equal(GNSSSolutionTypeEnum.ceRTKFixed, parser.GetSolutionType());

            extras["diffStatus"] = "5";
            Assert.Equal(GNSSSolutionTypeEnum.ceRTKFloat, parser.GetSolutionType());

            extras["diffStatus"] = "1";
            // A GGA quality of 1 reads as plain GNSS.
            Assert.Equal(GNSSSolutionTypeEnum.ceGNSS, parser.GetSolutionType());
        }
    }
}
