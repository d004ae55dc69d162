/*
 * Holds plain data types for the cleaner: a settings object whose property initializers supply the
 * defaults for a fresh instance, a record of one finished clean that formats its own size and time
 * for display, and an enum naming the kinds of items that can be cleaned. None of these types
 * carry logic beyond display formatting, so whatever code loads, saves or fills them decides their
 * values.
 */
using System;
using System.Collections.Generic;

namespace CleanMaster.Models
{
    public class AppSettings
    {
        public bool AutoCleanEnabled { get; set; }
        /// <summary>
        /// 1440 minutes is 24 × 60, so the default interval is one day.
        /// </summary>
        public int AutoCleanIntervalMinutes { get; set; } = 1440;
        public bool ConfirmBeforeClean { get; set; } = true;
        
        public bool ScanSystemTemp { get; set; } = true;
        public bool ScanBrowserCache { get; set; } = true;
        public bool ScanRecycleBin { get; set; } = true;
        public bool ScanRegistry { get; set; } = true;
        public bool ScanSoftwareCache { get; set; } = true;
        public bool ScanLargeFiles { get; set; } = true;
        /// <summary>
        /// The threshold is in megabytes, not bytes.
        /// </summary>
        public int LargeFileSizeMB { get; set; } = 100;
        public bool ScanDuplicates { get; set; } = true;
        
        public bool StartWithWindows { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool SaveHistory { get; set; } = true;
        public int HistoryRetentionDays { get; set; } = 30;
        public bool ShowNotificationAfterClean { get; set; } = true;
        public bool DeepScanEnabled { get; set; }
        public string Language { get; set; } = "";
    }

    public class CleanHistoryRecord
    {
        public DateTime CleanTime { get; set; }
        public long TotalSize { get; set; }
        public int TotalCount { get; set; }
        public List<string> Categories { get; set; }
        public string Description { get; set; }
        
        public string SizeFormatted
        {
            get
            {
                string[] sizes = { "B", "KB", "MB", "GB", "TB" };
                double len = TotalSize;
                int order = 0;
                // Divides by 1024 until the value drops below 1024 or the last unit is reached.
                // For example, 1536 becomes 1.5 KB, and 5 × 1024⁵ stops at TB as 5120 TB.
                while (len >= 1024 && order < sizes.Length - 1)
                {
                    order++;
                    len = len / 1024;
                }
                // The 0.## format drops trailing zeros, so 1048576 gives "1 MB" and 1500 gives
                // "1.46 KB".
                return $"{len:0.##} {sizes[order]}";
            }
        }
        
        public string TimeFormatted => CleanTime.ToString("yyyy-MM-dd HH:mm:ss");

        public CleanHistoryRecord()
        {
            // Starting with an empty list means a new record never has null Categories unless a
            // caller assigns null.
            Categories = new List<string>();
            // Uses local time, so a record is stamped with its creation moment unless CleanTime is
            // set afterwards.
            CleanTime = DateTime.Now;
        }
    }

    public enum CleanCategory
    {
        SystemTemp,
        BrowserCache,
        RecycleBin,
        LargeFiles,
        DuplicateFiles,
        Registry,
        WindowsUpdate,
        Thumbnails,
        LogFiles,
        DownloadCache,
        SoftwareCache
    }
}
