/*
 * Copies the files of each named Android asset folder out of the app package into a folder of the
 * same name under the local application data directory. It is registered with the Xamarin.Forms
 * DependencyService, so shared code can reach it through AssetTransfer. Files that already exist
 * on disk are left untouched. Errors on single entries are swallowed, while any other error is
 * printed and turns the result into false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Android.Content.Res;
using Xamarin.Forms;
using Torvoza.Mobile.Application.EZCollector.Interfaces;
using System.Collections.Generic;

[assembly: Xamarin.Forms.Dependency(typeof(Torvoza.Mobile.Application.EZCollector.Droid.AssetTransferDroid))]

namespace Torvoza.Mobile.Application.EZCollector.Droid
{
    public class AssetTransferDroid : AssetTransfer
    {
        public async Task<bool> TransferAssetFiles(string[] Folders)
        {
            try
            {
                //Reading the assets folder from the dll and copying to the app data folder.
                var DataFolder = Environment.SpecialFolder.LocalApplicationData;
                var AppDataFolder = Environment.GetFolderPath(DataFolder);
                AssetManager assets = Android.App.Application.Context.Assets;
                foreach (var Folder in Folders)
                {
                    string[] contents = assets.List(Folder);
                    // For example, Folders = {"db"} and an asset "db/a.sqlite" end up as
                    // AppDataFolder + "/db/a.sqlite".
                    var newFolder = AppDataFolder + "/" + Folder;
                    // CreateDirectory does nothing if the folder already exists, so repeated runs
                    // are harmless here.
                    System.IO.Directory.CreateDirectory(newFolder);
                    foreach (string s in contents)
                    {
                        // A failure on one entry is caught here so the remaining entries and
                        // folders are still processed.
                        try
                        {
                            if (!File.Exists(newFolder + "/" + s)) //Only copying when not exist, never override the existing files.
                            {
                                using (Stream inStream = assets.Open(Folder + "/" + s))
                                using (Stream outStream = new FileStream(newFolder + "/" + s, FileMode.Create))
                                {
                                    // Data is copied in chunks of at most 1024 bytes, and each
                                    // write uses only the length actually read.
                                    byte[] buffer = new byte[1024];
                                    int length;
                                    while ((length = await inStream.ReadAsync(buffer, 0, 1024)) > 0)
                                        await outStream.WriteAsync(buffer, 0, length);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            //Could be a directory try copy files in it
                        }
                    }
                }
                // True only means the outer loop finished; entries skipped by the inner catch do
                // not change it.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return false;
            }
        }
    }
}
