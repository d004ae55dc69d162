/*
 * Plain data holders for the software cache scan. SoftwareCacheInfo names a program and its cache
 * folders, and SoftwareCacheResult carries what a scan found for one program, with its total size
 * shown in binary units.
 */
using System.Collections.Generic;
using CleanMaster.Models;

namespace CleanMaster.Services
{
    /// <summary>
    /// 软件缓存信息
    /// </summary>
    public class SoftwareCacheInfo
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public List<string> CachePaths { get; set; }
    }

    /// <summary>
    /// 软件缓存清理结果
    /// </summary>
    public class SoftwareCacheResult
    {
        public string SoftwareName { get; set; }
        public string Icon { get; set; }
        public List<CleanItem> CacheItems { get; set; }
        public long TotalSize { get; set; }
        public int ItemCount { get; set; }

        public string SizeFormatted => FormatSize(TotalSize);

        /// <summary>
        /// Uses 1024-based thresholds with two decimals, e.g. 1536 bytes gives 1.50 KB. Anything
        /// from 1024 MB up is shown in GB.
        /// </summary>
        private string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:F2} KB";
            if (bytes < 1024 * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024):F2} MB";
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        }
    }
}
