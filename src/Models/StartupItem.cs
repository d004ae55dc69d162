/*
 * Models one program that runs at sign-in: which of four places registered it, and whether it is
 * on. It derives display text and a color from that state. Whenever IsEnabled changes,
 * notifications are raised for the derived properties too, so bound views refresh the status text
 * and color together.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CleanMaster.Models
{
    public enum StartupSource
    {
        RegistryCurrentUser,
        RegistryLocalMachine,
        StartupFolder,
        StartupFolderCommon
    }

    public class StartupItem : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        /// <summary>
        /// Falls back to Name when FriendlyName is null, empty or whitespace.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(FriendlyName) ? Name : FriendlyName;
        public System.Windows.Media.ImageSource? AppIcon { get; set; }
        public string ExePath { get; set; }
        public string Command { get; set; }
        public StartupSource Source { get; set; }
        public string SourceText
        {
            get
            {
                // Maps each source to fixed text. Any value outside the four named members, such
                // as a cast integer, gets the fallback text.
                return Source switch
                {
                    StartupSource.RegistryCurrentUser => "注册表（当前用户）",
                    StartupSource.RegistryLocalMachine => "注册表（所有用户）",
                    StartupSource.StartupFolder => "启动文件夹（当前用户）",
                    StartupSource.StartupFolderCommon => "启动文件夹（所有用户）",
                    _ => "未知"
                };
            }
        }
        public bool IsSystemRequired { get; set; }
        public string SystemRequiredReason { get; set; }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            // StatusText and StatusColor are computed from IsEnabled, so they are announced as
            // well; otherwise a binding would keep showing the old status.
            set { if (_isEnabled != value) { _isEnabled = value; OnPropertyChanged(nameof(IsEnabled)); OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(StatusColor)); } }
        }

        public string StatusText
        {
            get
            {
                // IsSystemRequired takes precedence, so a required item shows the same status
                // whether it is enabled or not.
                if (IsSystemRequired) return "系统必要";
                return IsEnabled ? "已启用" : "已禁用";
            }
        }

        public string StatusColor
        {
            get
            {
                // These are hex RGB color strings, chosen with the same precedence as StatusText.
                if (IsSystemRequired) return "#9E9E9E";
                return IsEnabled ? "#43A047" : "#F44336";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
