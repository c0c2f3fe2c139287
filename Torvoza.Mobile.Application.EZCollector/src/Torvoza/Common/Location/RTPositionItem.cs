/*
 * Real-time position: a PositionItem whose default constructor clears PostProcessed, while copies
 * go through the base copy constructor.
 */
using System;

namespace Torvoza.Common.Location
{
    /// <summary>
    /// Real time position.
    /// </summary>
    [Serializable]
    public class RTPositionItem : PositionItem
	{
		public RTPositionItem()
		{
			this.PostProcessed = false;
		}

		public RTPositionItem(RTPositionItem copy):
			base(copy)
		{
		}
	}
}
