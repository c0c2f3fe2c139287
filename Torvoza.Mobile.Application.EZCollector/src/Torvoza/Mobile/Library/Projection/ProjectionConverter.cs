/*
 * Reprojects single coordinates with DotSpatial between a user projection, given at construction,
 * and a shared geographic system built once from an inline WKT. ComputeMapping returns a copy when
 * source and target match, and otherwise calls FromInputToOutput. That method checks the
 * coordinate kind against the source projection, adjusts units, range-checks the values,
 * reprojects one point in place and builds a new result in the target system. Argument problems
 * throw, while any failure during reprojection yields null.
 */
using System;
using DotSpatial.Projections;

namespace Torvoza.Mobile.Library.Projection
{
    public class ProjectionConverter
    {
        /// <summary>
        /// The shared system is created on the first construction, and if it cannot be built, the
        /// constructor throws.
        /// </summary>
        internal ProjectionConverter ( ProjectionInfo mapping )
        {
            InitITRF2000 ();
            m_Mapping = mapping;
        }
        /// <summary>
        /// Shared by all instances and created at most once.
        /// </summary>
        static ProjectionInfo m_stITRF2000;

        readonly ProjectionInfo m_Mapping;
        /// <summary>
        /// Metres per unit of the user projection, for example 0.3048 for a grid in international
        /// feet.
        /// </summary>
        public double           MappingUnitFactor { get { return m_Mapping.Unit.Meters; } }
        public bool             IsUserLatLon { get { return m_Mapping.IsLatLon; } }
        public string           Name { get { return m_Mapping == null ? string.Empty : m_Mapping.Name; } }

        private static void InitITRF2000 ()
        {
            if ( m_stITRF2000 != null )
                return;

            try
            {
                m_stITRF2000 = ProjectionInfo.FromEsriString("GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]" );
            }
            catch
            {
                m_stITRF2000 = null;
            }
            if ( m_stITRF2000 == null )
                throw new Exception ( "Unable to create ITRF2000 mapping system" );
        }

        /// <summary>
        /// Maps a system type to its projection. Undefined, or any value not handled here, throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private ProjectionInfo GetProjecter ( MappingSystemType projecter )
        {
            switch ( projecter )
            {
                case MappingSystemType.Undefined:
                    throw new System.ArgumentOutOfRangeException ();
                case MappingSystemType.ITRF2000:
                    return m_stITRF2000;
                case MappingSystemType.User:
                    return m_Mapping;
                default: //Only defined MappingSystemType are accepted here
                    throw new System.ArgumentOutOfRangeException ( nameof ( projecter ) );
            }
        }

        /// <summary>
        /// When the input and output systems match, a copy is returned without unit changes or
        /// range checks.
        /// </summary>
        public MappingSystemCoordinate ComputeMapping ( MappingSystemCoordinate Input, MappingSystemType Output, bool InputUnitIsSameAsInputPrj = false )
        {
            if ( Input.MappingSystem == Output ) //Direction is not relevant here, (in = in / out = out)
                return new MappingSystemCoordinate ( Input );

            return FromInputToOutput ( Input, Output, InputUnitIsSameAsInputPrj );
        }

        /// <summary>
        /// Inclusive bounds that reject implausible values before reprojection. They apply after
        /// the unit adjustment.
        /// </summary>
        const double cdLatLonLimit = 360.0;
        const double cdXYLimit     = 40000000.0;
        const double cdHeightLimit = 20000.0;

        private bool IsValidLatLon ( double dVal ) { return dVal <= cdLatLonLimit && dVal >= -cdLatLonLimit; }
        private bool IsValidXY     ( double dVal ) { return dVal <= cdXYLimit     && dVal >= -cdXYLimit; }
        private bool IsValidHeight ( double dVal ) { return dVal <= cdHeightLimit && dVal >= -cdHeightLimit; }

        private MappingSystemCoordinate FromInputToOutput (MappingSystemCoordinate Input, MappingSystemType Output, bool InputUnitIsSameAsInputPrj)
        {
            var prjIn = GetProjecter ( Input.MappingSystem );
            var prjOut = GetProjecter ( Output );

            // The coordinate must carry the kind of values its source projection uses:
            // latitude/longitude for a geographic system and X/Y for a projected one.
            if ( prjIn.IsLatLon )
            {
                if ( !Input.IsLatLon )
                    throw new ArgumentException ( "Input need to be Lat/Lon" );
            }
            else if ( Input.IsLatLon )
                throw new ArgumentException ( "Input need to be X/Y" );


            //Wok with a copy
            var Local = new MappingSystemCoordinate ( Input );

            // Handle x,y in different unit than projection (Imports, GPS points from connexion)
            if ( prjIn.Unit.Meters != 1.0 )
            {  
                // When the source unit is not the metre and the input is already in that unit,
                // only the height is converted to metres. Otherwise, projected X/Y arrive in
                // metres and are divided into projection units, so X = 1000 m with a 0.3048 m foot
                // becomes about 3280.84. Geographic input is left as it is.
                if ( InputUnitIsSameAsInputPrj )
                {
                    if ( Local.HasHeight )
                        Local.EllipsHeight *= prjIn.Unit.Meters;
                }
                else if ( !prjIn.IsLatLon )  // preserve X/Y computation in meter for map view
                {
                    Local.X /= prjIn.Unit.Meters;  
                    Local.Y /= prjIn.Unit.Meters;
                }

            }
            if ( !Local.HasHeight ) Local.EllipsHeight = 0.0; //Fix null height and DotSpatial
            if ( Local.IsLatLon )
            {
                if ( !IsValidLatLon ( Local.Latitude ) || !IsValidLatLon ( Local.Longitude ) )  //Because some tranformation goes crazy
                    throw new ArgumentOutOfRangeException ( "Lat/Lon out of valid range");
            }
            else
                if ( !IsValidXY ( Local.X ) || !IsValidXY ( Local.Y ) )                    //Because some tranformation goes crazy
                throw new ArgumentOutOfRangeException ("X/Y out of valid range");

            if ( Local.HasHeight )
                if ( !IsValidHeight ( Local.EllipsHeight ) )  
                    throw new ArgumentOutOfRangeException ("Height out of valid range");

            // DotSpatial takes x before y, so longitude comes first for geographic input. The
            // height array always has one slot, which is zero when there is no height.
            double[] Coords;
            if ( Local.IsLatLon )
                Coords = new double[] { Local.Longitude, Local.Latitude };
            else
                Coords = new double[] { Local.X, Local.Y };

            double[] Height;
            if ( Local.HasHeight )
                Height = new double[] { Local.EllipsHeight };
            else
                Height = new double[1];

            // Load the projections
            try
            {
                // Converts the single point in place, inside Coords and Height.
                Reproject.ReprojectPoints( Coords, Height, prjIn, prjOut, 0, 1 );


                // Projected results are scaled back to metres, the same X/Y convention the input
                // side assumes.
                if ( prjOut.Unit.Meters != 1.0 && !prjOut.IsLatLon )
                {
                    Coords[0] = Coords[0] * prjOut.Unit.Meters;
                    Coords[1] = Coords[1] * prjOut.Unit.Meters;
                }
                // The result keeps the input's height flag, and its IsLatLon follows the target
                // projection.
                var Result =  new MappingSystemCoordinate { MappingSystem = Output,
                                                  HasHeight     = Local.HasHeight };
                if ( Result.HasHeight )
                    Result.EllipsHeight = Height[0];

                Result.IsLatLon = prjOut.IsLatLon;
                if ( Result.IsLatLon )
                {
                    Result.Latitude  = Coords[1];
                    Result.Longitude = Coords[0];
                }
                else
                {
                    Result.X         = Coords[0];
                    Result.Y         = Coords[1];
                }

                return Result;
            }
            catch
            {
            }
            // Callers must handle both the argument exceptions thrown above and this null result.
            return null;
        }
    }
}
