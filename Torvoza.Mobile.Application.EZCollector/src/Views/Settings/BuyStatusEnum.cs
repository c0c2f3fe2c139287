/*
 * Buy states: Disabled is 0, then CanBeBought 1, IsBuying 2 and IsBought 3.
 */
namespace Torvoza.Mobile.Application.EZCollector.Views.Settings
{
    public enum BuyStatusEnum
    {
        Disabled = 0,
        CanBeBought,
        IsBuying,
        IsBought
    };
}
