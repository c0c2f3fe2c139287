/*
 * License sources with explicit numbering, from Demo (1) through the fourth member (4).
 */
namespace Torvoza.Common
{
    public enum LicenseSourceEnum
    {
        Demo = 1,
        Unlimited,
        Pomme,
        Stripe
    }
}
