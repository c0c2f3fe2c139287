/*
 * Builds the command list for the post-processing mode: it clears the two Bin flags on the shared
 * log helper, adds the base commands, and then requests the complete-observation log.
 */
using Torvoza.Mobile.Library.GNSSDriver;

namespace Torvoza.Mobile.Library.GNSSDriver.Dalnofen
{
    internal class DalnofenPPCommandManager : CommandManagerAbstract
    {
        protected override void GenerateCommands()
        {
            // initial state
            DalnofenLogHelper.HasBin16 = false;
            DalnofenLogHelper.HasBin76 = false;

            // General 
            base.GenerateCommands();

            // Log complete observation records
            m_Commands.Add(new HemiLogRequest((byte)DalnofenLogHelper.HemiLogCC.CORRECTED_SATELLITE_OBSERVATIONS_COMPLETE, 5, 0));

        }
    }
}
