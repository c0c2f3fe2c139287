/*
 * Picks a status icon for a LocalDataTransferStatusEnum value. Three named states map to fixed SVG
 * files. Values at or above SOME_UNSENT carry a count as their offset from it, and that count is
 * drawn into an SVG built in code. Anything else yields an empty SVG. The converter is one-way
 * only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using FFImageLoading.Svg.Forms;
using Torvoza.Common.Dictionary;
using Torvoza.Common.SVG;
using Torvoza.Mobile.Application.EZCollector.DataManagement;

namespace Torvoza.Mobile.Application.EZCollector.IValueConverters
{
	public class ProjectDataSentStatusToSvgImageConverter : IValueConverter
	{
		#region IValueConverter implementation

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
            LocalDataTransferStatusEnum projDataSendStatus = (LocalDataTransferStatusEnum)value;
                // The three named states are tested before the range test below, so they are
                // matched first.
                if(projDataSendStatus == LocalDataTransferStatusEnum.ALL_SENT)
                {
                    return SvgImageSource.FromFile("status_Project_DataSent.svg");
                }
                else if(projDataSendStatus == LocalDataTransferStatusEnum.LOCAL_ISSUES)
                {
                    return SvgImageSource.FromFile("status_Project_LocalIssues.svg");
                }
                else if(projDataSendStatus == LocalDataTransferStatusEnum.REMOTE_ONLY)
                {
                    return SvgImageSource.FromFile("status_Project_RemoteOnly.svg");
                }
                else if((int)projDataSendStatus >= (int)LocalDataTransferStatusEnum.SOME_UNSENT)
                {
                    // The count is the offset above SOME_UNSENT. For example, SOME_UNSENT+3 shows
                    // "3", and SOME_UNSENT+150 is capped to "99+".
                    int nbPS = (int)projDataSendStatus - (int)LocalDataTransferStatusEnum.SOME_UNSENT;
                    string nbPSStr = nbPS.ToString();
                    if (nbPS > 99)
                        nbPSStr = "99+";
                    // An offset of zero draws the badge circle with no number in it.
                    if (nbPS == 0)
                        nbPSStr = "";

                    // The count text is drawn twice: first in black, shifted slightly right and
                    // down as a shadow, then in white on top. The inline black fill overrides the
                    // white class on the first copy.
                    string strSVG = "<?xml version='1.0' encoding='UTF-8' standalone='no'?>" +
                        "<svg id='svg4' xmlns='http://www.w3.org/2000/svg' viewBox='0 0 17 14'>" +
                            "<defs>"+
                                "<style>"+
                                    ".cls-1{fill:#f30;opacity:0.98;}"+
                                    ".cls-2{fill:#fff;}"+
                                "</style>" +
                            "</defs>" +
                            "<path id='path2' d='M1.5,2A1.51,1.51,0,0,0,0,3.5v9A1.51,1.51,0,0,0,1.5,14h11A1.51,1.51,0,0,0,14,12.5v-7A1.51,1.51,0,0,0,12.5,4H5.8L5.14,2.79A1.48,1.48,0,0,0,3.82,2Zm0,1H3.82a.49.49,0,0,1,.44.26l.4.74H1V3.5A.5.5,0,0,1,1.5,3ZM1,5H12.5a.5.5,0,0,1,.5.5v7a.5.5,0,0,1-.5.5H1.5a.5.5,0,0,1-.5-.5Z'/>"+
                            "<circle class='cls-1' cx='12' cy='5' r='5'/>" +
                            "<text class='cls-2' x='12.1' y='7.3' text-anchor='middle' style = 'fill:#000;font-family:arial;font-size:6px;'>" + nbPSStr + "</text>" +
                            "<text class='cls-2' x='12' y='7.2' text-anchor='middle' style = 'font-family:arial;font-size:6px;'>" + nbPSStr + "</text>" +
                        "</svg>";

                    // Values below SOME_UNSENT that are none of the named states fall to the else
                    // branch, which returns an empty SVG.
                    return SvgImageSource.FromSvgString(strSVG);
                }
                else
                    return SvgImageSource.FromSvgString("<?xml version='1.0' encoding='UT-8' standalone='no'?><svg/>");
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
