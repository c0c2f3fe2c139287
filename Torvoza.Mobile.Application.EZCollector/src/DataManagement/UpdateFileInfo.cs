/*
 * Describes one update file: an Id defaulting to -1, Version and Name strings defaulting to empty,
 * and its UpdateItemType.
 */
using Torvoza.Common;
using System;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    public class UpdateFileInfo
    {
        public int Id { get; set; } = -1;
        public string Version { get; set; } = "";
        public string Name { get; set; } = "";
        public UpdateItemType FileType { get; set; }
    }
}
