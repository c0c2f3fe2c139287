/*
 * Updatable item kinds with explicit values: Project 0, Form 1 and OfflineMap 2.
 */
namespace Torvoza.Common
{
    public enum UpdateItemType
    {
        Project = 0,
        Form = 1,
        OfflineMap = 2
    }
}
