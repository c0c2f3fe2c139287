/*
 * Contract to transfer asset files from the given folders, returning a bool result.
 */
using System.Threading.Tasks;

namespace Torvoza.Mobile.Application.EZCollector.Interfaces
{
    public interface AssetTransfer
    {
        Task<bool> TransferAssetFiles(string[] Folders);
    }
}
