/*
 * User roles with explicit values: None is 0 and Admin is 1.
 */
namespace Torvoza.Common
{
    public enum UserRoleEnum
    {
        None = 0,
        Admin = 1
    }
}
