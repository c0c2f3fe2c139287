/*
 * Three text entry kinds; Standard is zero, so an unset value reads as Standard.
 */
namespace Torvoza.Mobile.Application.EZCollector.CustomControls
{
    public enum CustomTextEntryTypeEnum
    {
        Standard = 0,
        Barcode = 1,
        NFCTag = 2
    }

}
