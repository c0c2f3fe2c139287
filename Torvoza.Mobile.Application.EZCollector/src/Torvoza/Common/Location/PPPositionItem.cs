/*
 * Post-processed position: a PositionItem whose default constructor sets PostProcessed, while
 * copies go through the base copy constructor.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Torvoza.Common.Location
{
    /// <summary>
    /// Post processed position.
    /// </summary>
    [Serializable]
    public class PPPositionItem : PositionItem
    {
		public PPPositionItem()
		{
			this.PostProcessed = true;
		}

		public PPPositionItem(PPPositionItem copy) :
			base(copy)
		{
		}
	}
}
