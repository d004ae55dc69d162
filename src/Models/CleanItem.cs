using System;

namespace CleanMaster.Models
{
    public class CleanItem
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public long Size { get; set; }
        public string Category { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsSelected { get; set; }
        public string Description { get; set; }
    }
}
