using System.Collections.Generic;

namespace CleanMaster.Models
{
    public class ScanResult
    {
        public CleanCategory Category { get; set; }
        public string CategoryName { get; set; }
        public long TotalSize { get; set; }
        public int ItemCount { get; set; }
        public bool CanClean { get; set; }
        public string Icon { get; set; }
        public string Description { get; set; }
        public List<CleanItem>? Items { get; set; }
        // CleanAsync cleans only selected results, and nothing else selects them.
        public bool IsSelected { get; set; } = true;
    }
}
