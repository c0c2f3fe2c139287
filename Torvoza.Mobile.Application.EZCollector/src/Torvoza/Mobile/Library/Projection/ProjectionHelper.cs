/*
 * Builds ProjectionConverter instances from an ESRI WKT or a Proj4 string. The WKT path first
 * reads an EPSG code from the text to decide on an alias substitution. Both paths throw
 * ArgumentOutOfRangeException when DotSpatial cannot parse the text or reports the projection as
 * invalid.
 */
using System;
using DotSpatial.Projections;

namespace Torvoza.Mobile.Library.Projection
{
    public class ProjectionHelper
    {
        /// <summary>
        /// Returns the EPSG code only when the last EPSG AUTHORITY entry ends the trimmed text. For
        /// example, text ending in AUTHORITY["EPSG","1234"]] gives 1234, while one more closing
        /// bracket or a non-numeric code gives 0. Any exception also gives 0.
        /// </summary>
        private static int GetMappingAuthorityID ( string WKT )
        {
            try
            {
                WKT = WKT.TrimEnd ( new char[] { ' ', '\r', '\n' } ); // 2.8.1 fix
                var Authority = "AUTHORITY[\"EPSG\",\"";
                var index = WKT.LastIndexOf ( Authority );
                if ( index > 0 )
                {
                    var code = WKT.Substring ( index + Authority.Length );
                    var endPos = code.IndexOf ( "\"]]" );
                    if ( endPos > 0 )
                    {
                        var rest = code.Substring ( endPos );
                        if ( rest == "\"]]" )
                            if ( int.TryParse ( code.Substring ( 0, code.Length - rest.Length ), out int epsgCode ) )
                                return epsgCode;
                    }
                }
            }
            catch { }

            return 0;
        }

        private static string OverrideWKTContentIfNeeded ( string WKT )
        {
            if ( GetMappingAuthorityID ( WKT ) == 6394 ) // 6394 : Malaysian Rectified Skew Orthomorphic
                return WKT.Replace ( "Hotine_Oblique_Mercator", "Hotine_Oblique_Mercator_Azimuth_Natural_Origin" ); // change alias to real alias
            return WKT;
        }

        /// <summary>
        /// Parse errors and invalid projections are both reported as ArgumentOutOfRangeException,
        /// so callers see a single error type.
        /// </summary>
        public static ProjectionConverter Get_WKT_Converter ( string ESRI_WKT )
        {
            ProjectionInfo prj;

            var WKT = OverrideWKTContentIfNeeded ( ESRI_WKT );

            try
            {
                prj = ProjectionInfo.FromEsriString ( WKT );
                if ( !prj.IsValid ) // 2.8.2
                    prj = null;
            }
            catch { prj = null; }

            if ( prj == null )
                throw new ArgumentOutOfRangeException ();

            return new ProjectionConverter ( prj );
        }

        /// <summary>
        /// Same contract as the WKT path, without any text substitution.
        /// </summary>
        public static ProjectionConverter Get_Proj4_Converter ( string Proj4Definition )
        {
            ProjectionInfo prj;
            try
            {
                prj = ProjectionInfo.FromProj4String ( Proj4Definition );
                if ( !prj.IsValid )
                    prj = null;
            }
            catch
            {
                prj = null;
            }

            if ( prj == null )
                throw new ArgumentOutOfRangeException ();

            return new ProjectionConverter ( prj );
        }


    }
}
