/*
 * Checks the app's coordinate code by driving its real classes. Each test first sets the current
 * mapping on the shared ProjectionManager singleton from a WKT string. It then converts ITRF2000
 * latitude, longitude and height into that mapping and back. A datum shift is deserialized from
 * JSON and applied to a point through DatumShiftModelForPosition and DatumShiftUtility. Geoid
 * grids are written to a temporary folder in three binary layouts and read back by their readers.
 * Lengths, areas and coordinates are formatted after the current culture is set to invariant.
 * Because the mapping persists in the singleton, each formatting assertion depends on the
 * SetCurrentProjection call just before it.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Torvoza.Common.Dictionary;
using Torvoza.Common.Grid;
using Torvoza.Common.Location;
using Torvoza.Mobile.Application.EZCollector.DataModels;
using Torvoza.Mobile.Application.EZCollector.Helpers;
using Torvoza.Mobile.Application.EZCollector.Projections;
using Torvoza.Mobile.Application.EZCollector.Utilities;
using Torvoza.Mobile.Include.Unit;
using Torvoza.Mobile.Library.Projection;
using Xunit;

namespace App.Tests
{
    // Projections, datum shifts, geoid grids and unit formatting, through the classes the app calls.
    // The tests set the ProjectionManager singleton: other tests that use it belong in the same collection.
    [Collection("AppDevice")]
    public class ProjectionTests
    {
        /// <summary>
        /// NAD83 geographic system on the GRS 1980 ellipsoid, embedded whole inside each state
        /// plane PROJCS that StatePlane builds.
        /// </summary>
        const string GCS_NAD83 = "GEOGCS[\"GCS_North_American_1983\",DATUM[\"D_North_American_1983\",SPHEROID[\"GRS_1980\",6378137.0,298.257222101]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]]";

        /// <summary>
        /// UTM zone 18N has central meridian -75, so any point at longitude -75 projects to X equal
        /// to the 500000 m false easting.
        /// </summary>
        const string UTM18N = "PROJCS[\"WGS_1984_UTM_Zone_18N\",GEOGCS[\"GCS_WGS_1984\",DATUM[\"D_WGS_1984\",SPHEROID[\"WGS_1984\",6378137.0,298.257223563]],PRIMEM[\"Greenwich\",0.0],UNIT[\"Degree\",0.0174532925199433]],"
            + "PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"False_Easting\",500000.0],PARAMETER[\"False_Northing\",0.0],PARAMETER[\"Central_Meridian\",-75.0],PARAMETER[\"Scale_Factor\",0.9996],PARAMETER[\"Latitude_Of_Origin\",0.0],UNIT[\"Meter\",1.0]]";

        // Colorado Central in US survey feet, and the same projection in international feet
        static string StatePlane(string unit, double metersPerUnit, double falseEasting) =>
            "PROJCS[\"NAD_1983_StatePlane_Colorado_Central_FIPS_0502_Feet\"," + GCS_NAD83 + ",PROJECTION[\"Lambert_Conformal_Conic\"],"
            + "PARAMETER[\"False_Easting\"," + falseEasting.ToString("R", CultureInfo.InvariantCulture) + "],PARAMETER[\"False_Northing\",999999.999996],PARAMETER[\"Central_Meridian\",-105.5],"
            + "PARAMETER[\"Standard_Parallel_1\",38.45],PARAMETER[\"Standard_Parallel_2\",39.75],PARAMETER[\"Latitude_Of_Origin\",37.8333333333333],"
            + "UNIT[\"" + unit + "\"," + metersPerUnit.ToString("R", CultureInfo.InvariantCulture) + "]]";

        /// <summary>
        /// Latitude of origin and central meridian of the StatePlane projection: a point placed
        /// here projects exactly onto the false easting and false northing.
        /// </summary>
        const double cdLatOrigin = 37.8333333333333;
        const double cdLonOrigin = -105.5;

        /// <summary>
        /// Every mapping gets Id 1, so only the WKT and the name tell one definition from another.
        /// </summary>
        static ReferenceSystemDefinition Mapping(string name, string wkt)
        {
            return new ReferenceSystemDefinition { Id = 1, Name = name, WKT = wkt };
        }

        [Fact]
        public void PositionGoesToTheProjectMappingAndBack()
        {
            // The singleton keeps whatever mapping the previous test left, so each test sets its
            // own before converting.
            ProjectionManager manager = ProjectionManager.Singleton();
            manager.SetCurrentProjection(Mapping("UTM 18N", UTM18N));

            // A PROJCS is not geographic, and its UNIT of 1.0 metre per unit becomes
            // CurrentMappingUnits.
            Assert.False(manager.CurrentMappingIsGeo);
            Assert.Equal(1.0, manager.CurrentMappingUnits);

            // On the central meridian the northing is 0.9996 times the meridian arc (4984944.378 m at 45°N)
            MappingSystemCoordinate utm = manager.ITRF2000ToCurrentMapping(45.0, -75.0, 100.0);
            // The point lies on the central meridian, so X is the false easting alone, checked to
            // 3 decimals.
            Assert.Equal(500000.0, utm.X, 3);
            // Worked number: 0.9996 × 4984944.378 = 4984944.378 − 1993.978 = 4982950.400 m.
            Assert.Equal(4982950.400, utm.Y, 3);
            // Projection changes only X and Y, so the ellipsoidal height of 100 m passes through
            // untouched.
            Assert.Equal(100.0, utm.EllipsHeight, 6);

            // A point typed in the mapping (as the coordinates popup does) goes back to ITRF2000
            MappingSystemCoordinate typed = manager.ITRF2000ToCurrentMapping(45.3, -75.7, 0);
            // Moving X by 1000 m gives a mapping position that did not come straight out of a
            // forward conversion, as with a typed coordinate.
            typed.X += 1000.0;
            // Inverse then forward must land on the same X and Y to 6 decimals, which checks that
            // the two directions agree.
            MappingSystemCoordinate back = manager.CurrentMappingToITRF2000(typed);
            MappingSystemCoordinate again = manager.ITRF2000ToCurrentMapping(back.Latitude, back.Longitude, back.EllipsHeight);
            Assert.Equal(typed.X, again.X, 6);
            Assert.Equal(typed.Y, again.Y, 6);

            // The project mapping in US survey feet: X/Y come back in meters, the unit factor is the US foot
            manager.SetCurrentProjection(Mapping("Colorado Central", StatePlane("Foot_US", 0.3048006096012192, 3000000.000316083)));
            // The UNIT factor of the WKT becomes the mapping's metres per unit; 0.3048006096012192
            // is 1200/3937 m, the US survey foot.
            Assert.Equal(0.3048006096012192, manager.CurrentMappingUnits, 12);
            MappingSystemCoordinate origin = manager.ITRF2000ToCurrentMapping(cdLatOrigin, cdLonOrigin, 100.0);
            // X and Y come back in metres, so the false easting in US feet times the factor gives
            // about 914401.829 m.
            Assert.Equal(3000000.000316083 * 0.3048006096012192, origin.X, 4);
            // 999999.999996 US ft × 0.3048006096012192 ≈ 304800.6096 m of false northing.
            Assert.Equal(999999.999996 * 0.3048006096012192, origin.Y, 4);
            // The inverse takes metres, the same units the forward call returned, and must recover
            // the origin to 9 decimals with its height.
            MappingSystemCoordinate originBack = manager.CurrentMappingToITRF2000(origin);
            Assert.Equal(cdLatOrigin, originBack.Latitude, 9);
            Assert.Equal(cdLonOrigin, originBack.Longitude, 9);
            Assert.Equal(100.0, originBack.EllipsHeight, 6);
        }

        /// <summary>
        /// An unreadable mapping must not leave the manager half set.
        /// </summary>
        [Fact]
        public void MappingThatCannotBeUsedFallsBackToWGS84()
        {
            ProjectionManager manager = ProjectionManager.Singleton();
            // The truncated PROJCS cannot be parsed into a projection.
            manager.SetCurrentProjection(Mapping("Broken", "PROJCS[\"nothing\""));

            // After the failure the manager reports a geographic mapping instead of keeping a
            // broken projected one.
            Assert.True(manager.CurrentMappingIsGeo);
            // The fallback returns the input latitude and longitude unchanged to 12 decimals, so
            // no shift is applied between the two systems.
            MappingSystemCoordinate geo = manager.ITRF2000ToCurrentMapping(46.8, -71.2, 50.0);
            Assert.True(geo.IsLatLon);
            Assert.Equal(46.8, geo.Latitude, 12);
            Assert.Equal(-71.2, geo.Longitude, 12);
        }

        /// <summary>
        /// A shift is looked up by the WKT datum id through the Correspondances list, and only
        /// points with a GNSS source are moved.
        /// </summary>
        [Fact]
        public void DatumShiftMovesGNSSPositionsOfAFeature()
        {
            // The DatumShifts.json shape, with a 100 m translation along X only
            string json = "{\"Version\":1,\"Shifts\":[{\"Identifier\":\"TEST\",\"Parameters\":{\"X\":-100.0,\"Y\":0,\"Z\":0,\"Scale\":1.0,\"RefYear\":2010.0}}],"
                        + "\"Correspondances\":[{\"WKT_Id\":\"D_Test\",\"DatumShiftIdentifier\":\"TEST\"}]}";
            // The JSON keeps shift parameters under Shifts by Identifier, and Correspondances
            // links a WKT datum id to one of them.
            DatumShiftInfo shifts = JsonConvert.DeserializeObject<DatumShiftInfo>(json);
            // D_Test maps to the TEST identifier, whose parameters become the model.
            DatumShiftModel model = shifts.Get("D_Test");
            Assert.NotNull(model);
            // A datum id with no correspondence gives null rather than a zero shift.
            Assert.Null(shifts.Get("D_Other"));

            // The model is prepared for a reference position; UpdateDatumShift must succeed before
            // DatumShiftLatLonH is read.
            DatumShiftModelForPosition forPosition = new DatumShiftModelForPosition();
            forPosition.SetModel(model);
            LocationItem reference = GnssLocation(0.0, 90.0);
            Assert.True(forPosition.UpdateDatumShift(reference));

            // On the equator at 90°E and 10 m up, +100 m along X is 100 m west: -100/(a+h) radians of longitude
            double radius = 6378137.0 + 10.0;
            // Worked number: 100 / 6378147 ≈ 1.5679e-5 rad, so about −0.000898°; the X parameter
            // of −100 shows up as +100 m along X, which is westward at 90°E.
            double expectedLonShift = -Math.Atan(100.0 / radius) * 180.0 / Math.PI;
            // The shifted point lies 0.001° from the reference, close enough that the shift found
            // at the reference still holds.
            PositionItem shifted = new DatumShiftUtility(GnssLocation(0.001, 90.001), forPosition.DatumShiftLatLonH).GetShiftedPosition();
            // At the equator and 90°E the X axis is horizontal and east-west, so latitude does not
            // change.
            Assert.Equal(0.001, shifted.LatitudeDD, 9);
            Assert.Equal(90.001 + expectedLonShift, shifted.LongitudeDD, 9);
            // A 100 m move at right angles to the radius lifts the point off the sphere by d²/2r =
            // 10000 / 12756294 ≈ 0.00078 m.
            Assert.Equal(10.0 + 100.0 * 100.0 / (2 * radius), shifted.EllipsoidHeightM, 6);

            // A point the user typed stays where it was put
            LocationItem typed = GnssLocation(0.001, 90.001);
            // Only the source differs from the point above, so the source alone decides whether
            // the shift applies.
            typed.Source = LocationSource.User;
            PositionItem notShifted = new DatumShiftUtility(typed, forPosition.DatumShiftLatLonH).GetShiftedPosition();
            // A user-typed point keeps its longitude to 12 decimals.
            Assert.Equal(90.001, notShifted.LongitudeDD, 12);
        }

        /// <summary>
        /// Builds a GNSS-sourced location with an RT position 10 m above the ellipsoid, the input
        /// DatumShiftUtility moves.
        /// </summary>
        static LocationItem GnssLocation(double lat, double lon)
        {
            LocationItem location = new LocationItem { Source = LocationSource.GNSSExternal };
            location.Position.RT = new RTPositionItem { LatitudeDD = lat, LongitudeDD = lon, EllipsoidHeightM = 10.0, SolutionType = LocationSolutionType.RT };
            return location;
        }

        // A smooth undulation the grid interpolations reproduce exactly
        static double Undulation(double lat, double lon)
        {
            // Linear in each axis with a single cross term, so bilinear interpolation within a
            // cell returns it exactly; at 45.13, −75.37 it is 10 + 0.26 + 0.555 − 0.0144 ≈ 10.8006
            // m.
            return 10.0 + 2.0 * (lat - 45.0) - 1.5 * (lon + 75.0) + 0.3 * (lat - 45.0) * (lon + 75.0);
        }

        /// <summary>
        /// South-west grid corner and node spacing, in degrees, shared by both writers.
        /// </summary>
        const double cdSouth = 44.0, cdWest = -77.0, cdStep = 0.25;
        /// <summary>
        /// 17 nodes leave 16 steps of 0.25°, which spans 4° on each axis.
        /// </summary>
        const int ciCount = 17; // 44°..48°N, 77°..73°W

        [Fact]
        public void GeoidIsReadFromEachGridFormat()
        {
            // A folder unique to this run, so parallel or repeated runs do not read each other's
            // grids.
            string folder = Path.Combine(Path.GetTempPath(), "app-tests-geoid-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // Lies inside one grid cell, away from the nodes, so the reader has to
                // interpolate.
                double lat = 45.13, lon = -75.37;

                // .bin: rows from the south
                string bin = Path.Combine(folder, "Geoid.1.bin");
                // Rows are written south first, the order GeoidGridBin is expected to read.
                WriteBin(bin, fromNorth: false);
                GeoidGridBin gridBin = new GeoidGridBin();
                Assert.True(gridBin.SetGridFile(bin));
                Assert.Equal(Undulation(lat, lon), gridBin.GetUndulation(lat, lon).Value, 4);
                // 30°N is outside the 44°–48° grid, so the reader returns null instead of
                // extrapolating.
                Assert.Null(gridBin.GetUndulation(30.0, -75.0));

                // .bin2008: the same header, rows from the north
                string bin2008 = Path.Combine(folder, "Geoid.1.bin2008");
                // Same header and values, but the row order is reversed; only a reader that
                // expects the north row first gets the same undulation.
                WriteBin(bin2008, fromNorth: true);
                GeoidGridBinEGM2008Based grid2008 = new GeoidGridBinEGM2008Based();
                Assert.True(grid2008.SetGridFile(bin2008));
                Assert.Equal(Undulation(lat, lon), grid2008.GetUndulation(lat, lon).Value, 4);

                // .surfer: Surfer 6 binary grid, rows from the south, with RDNAPTRANS' fixed bias
                string surfer = Path.Combine(folder, "Geoid.1.surfer");
                // Grid edges and value range sit in the header, rows from the south.
                WriteSurfer(surfer);
                GeoidGridSurfer gridSurfer = new GeoidGridSurfer(surfer);
                Assert.True(gridSurfer.IsReadyToUse);
                // The reader subtracts a fixed 0.0088 m from the interpolated value, so the
                // expectation carries it too.
                Assert.Equal(Undulation(lat, lon) - 0.0088, gridSurfer.GetUndulation(lat, lon).Value, 4);
            }
            finally
            {
                // Deletes the folder with its files even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Header: south and west as doubles, the two steps, the two counts as ints, then one int,
        /// then float values row by row. The steps and counts are equal, so the test does not check
        /// which of them is latitude.
        /// </summary>
        static void WriteBin(string path, bool fromNorth)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(cdSouth);
                writer.Write(cdWest);
                writer.Write(cdStep);
                writer.Write(cdStep);
                writer.Write(ciCount);
                writer.Write(ciCount);
                writer.Write(1); // dummy
                for (int i = 0; i < ciCount; i++)
                {
                    // With fromNorth, the first row written (i = 0) is row 16, that is 48°N.
                    int row = fromNorth ? ciCount - 1 - i : i;
                    for (int col = 0; col < ciCount; col++)
                        writer.Write((float)Undulation(cdSouth + row * cdStep, cdWest + col * cdStep));
                }
            }
        }

        /// <summary>
        /// The four-character tag, counts as shorts, x and y limits, then the z limits, all
        /// little-endian as BinaryWriter writes them.
        /// </summary>
        static void WriteSurfer(string path)
        {
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                // A char array of ASCII letters is written as 4 single bytes.
                writer.Write("DSBB".ToCharArray());
                writer.Write((short)ciCount);
                writer.Write((short)ciCount);
                writer.Write(cdWest);
                // East edge: −77 + 16 × 0.25 = −73.
                writer.Write(cdWest + (ciCount - 1) * cdStep);
                writer.Write(cdSouth);
                // North edge: 44 + 16 × 0.25 = 48.
                writer.Write(cdSouth + (ciCount - 1) * cdStep);
                // Value range of the grid; every undulation written falls well inside ±100.
                writer.Write(-100.0);
                writer.Write(100.0);
                for (int row = 0; row < ciCount; row++)
                {
                    for (int col = 0; col < ciCount; col++)
                        writer.Write((float)Undulation(cdSouth + row * cdStep, cdWest + col * cdStep));
                }
            }
        }

        [Fact]
        public void LengthsAndAreasAreFormattedInEachUnitSystem()
        {
            // The invariant culture makes the decimal separator a point for every string compared
            // below; the setting stays on the thread after this test.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

            // Metric
            Assert.Equal("1000.000 m", UnitFormatHelper.FormatLength(1000.0, Unit_Length.Meter));
            // The last argument lets 1500 m be shown in the larger unit, km, at the 2 decimals
            // asked for.
            Assert.Equal("1.50 km", UnitFormatHelper.FormatLength(1500.0, Unit_Length.Meter, 2, UnitFormatHelper.OutputType.ShortUnit, true));
            Assert.Equal("1.000 ha", UnitFormatHelper.FormatArea(10000.0, Unit_Area.Hectare));
            Assert.Equal("10000 m²", UnitFormatHelper.FormatArea(10000.0, Unit_Area.Meters_2));

            // Imperial (international foot)
            Assert.Equal("3280.840 ft", UnitFormatHelper.FormatLength(1000.0, Unit_Length.Feet));
            // 10000 / 0.3048² = 107639.104 ft², shown with 1 decimal.
            Assert.Equal("107639.1 ft²", UnitFormatHelper.FormatArea(10000.0, Unit_Area.Feet_2, 1));
            // 4046.85642 m² is one international acre.
            Assert.Equal("1.000 ac", UnitFormatHelper.FormatArea(4046.85642, Unit_Area.Acre));

            // US survey foot
            Assert.Equal("3280.833 US ft", UnitFormatHelper.FormatLength(1000.0, Unit_Length.US_Survey_Feet));
            // 10000 × (3937/1200)² = 107638.67, shown as 107638.7.
            Assert.Equal("107638.7 US ft²", UnitFormatHelper.FormatArea(10000.0, Unit_Area.US_Feet_2, 1));

            // Coordinates of a project mapped in meters, international feet and US survey feet: the mapping unit picks the foot
            ProjectionManager manager = ProjectionManager.Singleton();

            manager.SetCurrentProjection(Mapping("UTM 18N", UTM18N));
            // The same point and mapping as the round-trip test, so the formatted values are the X
            // and Y asserted there.
            CoordinateFormatHelper.FormattedCoordinatesElements utm = CoordinateFormatHelper.GetFormattedCoordinatesForCurrentMapping(45.0, -75.0, 100.0);
            Assert.Equal("500000.000 m", utm.LatitudeOrXValue);
            Assert.Equal("4982950.400 m", utm.LongitudeOrYValue);
            Assert.Equal("100.000 m", utm.EllHeightValue);

            // International-foot mapping: factor 0.3048 and a false easting of exactly 3000000 ft.
            manager.SetCurrentProjection(Mapping("Colorado Central (ft)", StatePlane("Foot", 0.3048, 3000000.0)));
            CoordinateFormatHelper.FormattedCoordinatesElements feet = CoordinateFormatHelper.GetFormattedCoordinatesForCurrentMapping(cdLatOrigin, cdLonOrigin, 100.0, null, Unit_Length.Feet);
            Assert.Equal("3000000.000 ft", feet.LatitudeOrXValue);
            // 100 m / 0.3048 = 328.084 ft.
            Assert.Equal("328.084 ft", feet.EllHeightValue);

            manager.SetCurrentProjection(Mapping("Colorado Central (US ft)", StatePlane("Foot_US", 0.3048006096012192, 3000000.000316083)));
            // The origin point, so X is the false easting; 3000000.000316083 rounds to
            // 3000000.000.
            CoordinateFormatHelper.FormattedCoordinatesElements usFeet = CoordinateFormatHelper.GetFormattedCoordinatesForCurrentMapping(cdLatOrigin, cdLonOrigin, 100.0, null, Unit_Length.US_Survey_Feet);
            Assert.Equal("3000000.000 US ft", usFeet.LatitudeOrXValue);
            // The false northing 999999.999996 rounds to 1000000.000 at 3 decimals.
            Assert.Equal("1000000.000 US ft", usFeet.LongitudeOrYValue);
            // 100 m × 3937 / 1200 = 328.0833 US ft.
            Assert.Equal("328.083 US ft", usFeet.EllHeightValue);
        }
    }
}
