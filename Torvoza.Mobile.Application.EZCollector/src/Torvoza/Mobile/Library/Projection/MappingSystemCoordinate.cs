/*
 * Adds the mapping system a coordinate is expressed in. Copying from a plain MappingCoordinate
 * gives Undefined, which ProjectionConverter rejects, so MappingSystem must be set before such a
 * copy is converted.
 */
namespace Torvoza.Mobile.Library.Projection
{
    public class MappingSystemCoordinate : MappingCoordinate
    {
        public MappingSystemCoordinate ()
        {
            MappingSystem = MappingSystemType.Undefined;
        }

        public MappingSystemCoordinate ( MappingCoordinate copy ) : base ( copy )
        {
            MappingSystem = MappingSystemType.Undefined;
        }

        public MappingSystemCoordinate ( MappingSystemCoordinate copy ) : base ( copy )
        {
            MappingSystem = copy.MappingSystem;
        }

        public MappingSystemType MappingSystem { get; set; }
    }
}
