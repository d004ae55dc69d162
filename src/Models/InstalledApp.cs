/*
 * Describes one installed program for a list view. It turns stored raw values into display strings
 * and raises a change notification so a bound checkbox can track selection. The raw install date
 * and byte size are kept as stored and are formatted only when read, with a fixed placeholder text
 * for missing values.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace CleanMaster.Models
{
    public class InstalledApp : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string? InstallDateRaw { get; set; }

        public string InstallDate
        {
            get
            {
                // A null, empty or whitespace raw date shows the placeholder instead.
                if (string.IsNullOrWhiteSpace(InstallDateRaw)) return "未知";
                
                // 格式 yyyyMMdd，例如 20240315
                if (InstallDateRaw.Length == 8 && 
                    DateTime.TryParseExact(InstallDateRaw, "yyyyMMdd", null, 
                        DateTimeStyles.None, out DateTime date))
                {
                    return date.ToString("yyyy-MM-dd");
                }
                // Any other form, such as "2024/3/15" or a nine-digit value, is shown unchanged
                // rather than rejected.
                return InstallDateRaw;
            }
        }

        /// <summary>
        /// -1 marks the size as not known. Both -1 and 0 fall into the placeholder branch of
        /// SizeFormatted.
        /// </summary>
        public long SizeBytes { get; set; } = -1;

        public string SizeFormatted
        {
            get
            {
                if (SizeBytes <= 0) return "未知";
                // Uses binary units with one decimal, so 1536 gives "1.5 KB" and 1610612736 gives
                // "1.5 GB".
                if (SizeBytes >= 1024L * 1024 * 1024) return $"{SizeBytes / (1024.0 * 1024 * 1024):F1} GB";
                if (SizeBytes >= 1024L * 1024) return $"{SizeBytes / (1024.0 * 1024):F1} MB";
                if (SizeBytes >= 1024L) return $"{SizeBytes / 1024.0:F1} KB";
                return $"{SizeBytes} B";
            }
        }

        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string InstallLocation { get; set; }
        public string RegistryKeyPath { get; set; }
        public bool IsSystemComponent { get; set; }
        public System.Windows.Media.ImageSource? AppIcon { get; set; }
        
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            // Notifies only on a real change, so assigning the same value does not trigger
            // bindings.
            set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }
        }

        /// <summary>
        /// True whenever a non-blank uninstall command exists; QuietUninstallString plays no part.
        /// </summary>
        public bool CanUninstall => !string.IsNullOrWhiteSpace(UninstallString);
        
        public string PublisherDisplay => string.IsNullOrWhiteSpace(Publisher) ? "未知厂商" : Publisher;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
