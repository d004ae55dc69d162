/*
 * Lists programs that start at logon from the current-user and machine Run registry keys (native
 * and WOW6432Node) and from the per-user and all-users Startup folders, and turns them off or back
 * on. Disabling moves a registry value into a store under the current user's hive, or moves a .lnk
 * shortcut into a sibling folder whose name ends in a fixed suffix. Enabling moves it back. The
 * scan reads both the live locations and these stores, so disabled items can still be listed, with
 * IsEnabled false. Where they can be found, each item carries an executable path, a display name
 * from that file's version resource and a WPF icon.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Interop;
using Microsoft.Win32;
using CleanMaster.Models;

namespace CleanMaster.Services
{
    public class StartupManagerService
    {
        /// <summary>
        /// Subkey under HKCU that holds disabled Run values. It has one child key per source Run
        /// key, named from the hive prefix plus the key path with backslashes turned into
        /// underscores.
        /// </summary>
        private const string DisabledRegKey = @"SOFTWARE\LorvoRio\DisabledStartup";

        private const string Wow64RunKey = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Substrings that mark an item as required by the system. IsSystemRequired tests them,
        /// ignoring case, against both the value or shortcut name and the command, so a command
        /// such as "C:\Windows\explorer.exe" matches "explorer".
        /// </summary>
        private static readonly HashSet<string> SystemRequiredKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "SecurityHealth",
            "WindowsDefender",
            "MsMpEng",
            "ctfmon",
            "dwm",
            "lsass",
            "services",
            "svchost",
            "winlogon",
            "explorer",
            "sihost",
            "RuntimeBroker",
            "SearchIndexer",
            "WinDefend",
            "MpCmdRun"
        };

        /// <summary>
        /// Whole names that mark an item as required when the name equals one of them, ignoring
        /// case.
        /// </summary>
        private static readonly HashSet<string> SystemRequiredNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "SecurityHealth",
            "Windows Defender",
            "Windows Security notification icon"
        };

        /// <summary>
        /// Runs every scan on a thread pool thread and fills one list in source order. Each Run key
        /// scan also appends the disabled values kept for that key.
        /// </summary>
        public Task<List<StartupItem>> ScanAsync()
        {
            return Task.Run(() =>
            {
                var items = new List<StartupItem>();

                ScanRegistryKey(items, Registry.CurrentUser,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                    StartupSource.RegistryCurrentUser);

                ScanRegistryKey(items, Registry.LocalMachine,
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                    StartupSource.RegistryLocalMachine);

                // The WOW6432Node key is tagged RegistryLocalMachine like the native key; Disable
                // and Enable use it for a value that the native key does not hold.
                ScanRegistryKey(items, Registry.LocalMachine, Wow64RunKey,
                    StartupSource.RegistryLocalMachine);

                var startupFolder = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                ScanStartupFolder(items, startupFolder, StartupSource.StartupFolder);

                var commonStartupFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
                ScanStartupFolder(items, commonStartupFolder, StartupSource.StartupFolderCommon);

                return items;
            });
        }

        /// <summary>
        /// Refuses items flagged IsSystemRequired. Any exception from the registry or a file move
        /// becomes false, so a caller only sees success or failure.
        /// </summary>
        public bool Disable(StartupItem item)
        {
            if (item.IsSystemRequired) return false;

            try
            {
                // Both registry sources take the registry path; every other source, including the
                // common Startup folder, is handled as a shortcut file.
                if (item.Source == StartupSource.RegistryCurrentUser ||
                    item.Source == StartupSource.RegistryLocalMachine)
                {
                    return DisableRegistryStartup(item);
                }
                else
                {
                    return DisableFolderStartup(item);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike Disable, this does not check IsSystemRequired; exceptions still become false.
        /// </summary>
        public bool Enable(StartupItem item)
        {
            try
            {
                if (item.Source == StartupSource.RegistryCurrentUser ||
                    item.Source == StartupSource.RegistryLocalMachine)
                {
                    return EnableRegistryStartup(item);
                }
                else
                {
                    return EnableFolderStartup(item);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds one enabled item per value in the key, then the disabled values stored for this
        /// same key. A missing key adds nothing. Any failure ends this key's scan silently, and
        /// items already added are kept.
        /// </summary>
        private void ScanRegistryKey(List<StartupItem> items, RegistryKey hive, string keyPath, StartupSource source)
        {
            try
            {
                using var key = hive.OpenSubKey(keyPath, false);
                if (key == null) return;

                foreach (var name in key.GetValueNames())
                {
                    // Non-string values are turned into text with ToString. A null value becomes
                    // an empty command, which ResolveExePath maps to a null path.
                    var command = key.GetValue(name)?.ToString() ?? string.Empty;
                    bool isSystemReq = IsSystemRequired(name, command);

                    var exePath = ResolveExePath(command);
                    var friendlyName = GetFriendlyName(exePath);
                    var appIcon = ExtractAppIcon(exePath);

                    items.Add(new StartupItem
                    {
                        Name = name,
                        FriendlyName = friendlyName,
                        AppIcon = appIcon,
                        ExePath = exePath,
                        Command = command,
                        Source = source,
                        IsEnabled = true,
                        IsSystemRequired = isSystemReq,
                        SystemRequiredReason = isSystemReq ? "此启动项为系统安全或功能所必须，禁用可能导致系统异常" : null
                    });
                }

                // This runs after the live values are listed, so the duplicate check in
                // ScanDisabledRegistryItems can see them.
                ScanDisabledRegistryItems(items, hive, keyPath, source);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the disabled store for one Run key. For HKCU and the native Run path, the store is
        /// DisabledRegKey + "\HKCU_SOFTWARE_Microsoft_Windows_CurrentVersion_Run".
        /// </summary>
        private void ScanDisabledRegistryItems(List<StartupItem> items, RegistryKey hive, string keyPath, StartupSource source)
        {
            try
            {
                var hiveName = hive == Registry.CurrentUser ? "HKCU" : "HKLM";
                var disabledPath = $@"{DisabledRegKey}\{hiveName}_{keyPath.Replace('\\', '_')}";

                // The store always lives under HKCU, even for machine-wide values.
                using var disabledKey = Registry.CurrentUser.OpenSubKey(disabledPath, false);
                if (disabledKey == null) return;

                foreach (var name in disabledKey.GetValueNames())
                {
                    // A name already listed with the same source is skipped, so a value that is
                    // both live and stored appears once, as enabled. The native and WOW6432Node
                    // keys share RegistryLocalMachine, so a name listed earlier from either one
                    // counts.
                    if (items.Exists(i => i.Name == name && i.Source == source)) continue;

                    var command = disabledKey.GetValue(name)?.ToString() ?? string.Empty;
                    bool isSystemReq = IsSystemRequired(name, command);

                    var exePath = ResolveExePath(command);
                    var friendlyName = GetFriendlyName(exePath);
                    var appIcon = ExtractAppIcon(exePath);

                    items.Add(new StartupItem
                    {
                        Name = name,
                        FriendlyName = friendlyName,
                        AppIcon = appIcon,
                        ExePath = exePath,
                        Command = command,
                        Source = source,
                        IsEnabled = false,
                        IsSystemRequired = isSystemReq,
                        SystemRequiredReason = isSystemReq ? "此启动项为系统安全或功能所必须，禁用可能导致系统异常" : null
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists only .lnk shortcuts, first the live ones as enabled, then those in the sibling
        /// disabled folder as disabled.
        /// </summary>
        private void ScanStartupFolder(List<StartupItem> items, string folderPath, StartupSource source)
        {
            try
            {
                if (!Directory.Exists(folderPath)) return;

                foreach (var file in Directory.GetFiles(folderPath, "*.lnk"))
                {
                    var name = Path.GetFileNameWithoutExtension(file);
                    // The shortcut's full path stands in for the command here, so keywords are
                    // also matched against the folder path.
                    bool isSystemReq = IsSystemRequired(name, file);

                    var targetPath = ResolveLnkTarget(file);
                    var friendlyName = GetFriendlyName(targetPath);
                    // When the target cannot be resolved, the icon is taken from the .lnk file
                    // itself.
                    var appIcon = ExtractAppIcon(targetPath ?? file);

                    items.Add(new StartupItem
                    {
                        Name = name,
                        FriendlyName = friendlyName,
                        AppIcon = appIcon,
                        ExePath = targetPath,
                        Command = file,
                        Source = source,
                        IsEnabled = true,
                        IsSystemRequired = isSystemReq,
                        SystemRequiredReason = isSystemReq ? "此启动项为系统安全或功能所必须" : null
                    });
                }

                // This is the same folder name that DisableFolderStartup builds, e.g.
                // "...\Startup" becomes "...\Startup_disabled_by_privovel".
                var disabledFolder = folderPath + "_disabled_by_privovel";
                if (Directory.Exists(disabledFolder))
                {
                    foreach (var file in Directory.GetFiles(disabledFolder, "*.lnk"))
                    {
                        var name = Path.GetFileNameWithoutExtension(file);
                        var targetPath = ResolveLnkTarget(file);
                        var friendlyName = GetFriendlyName(targetPath);
                        var appIcon = ExtractAppIcon(targetPath ?? file);

                        // Disabled shortcuts are not tested against the keyword lists and get
                        // IsSystemRequired false.
                        items.Add(new StartupItem
                        {
                            Name = name,
                            FriendlyName = friendlyName,
                            AppIcon = appIcon,
                            ExePath = targetPath,
                            Command = file,
                            Source = source,
                            IsEnabled = false,
                            IsSystemRequired = false
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Moves a Run value into the HKCU store. For HKLM, the native key is used when it holds
        /// the name; otherwise the WOW6432Node key is used, matching either place the scan could
        /// have found it.
        /// </summary>
        private bool DisableRegistryStartup(StartupItem item)
        {
            var keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            var hive = item.Source == StartupSource.RegistryCurrentUser
                ? Registry.CurrentUser
                : Registry.LocalMachine;
            var hiveName = item.Source == StartupSource.RegistryCurrentUser ? "HKCU" : "HKLM";
            // Example: a value present only under WOW6432Node makes HasValue false, so keyPath
            // switches and the store name becomes
            // "HKLM_SOFTWARE_WOW6432Node_Microsoft_Windows_CurrentVersion_Run".
            if (hiveName == "HKLM" && !HasValue(hive, keyPath, item.Name)) keyPath = Wow64RunKey;
            var disabledPath = $@"{DisabledRegKey}\{hiveName}_{keyPath.Replace('\\', '_')}";

            using var sourceKey = hive.OpenSubKey(keyPath, true);
            // The key is opened writable because the value is deleted from it afterwards; a
            // missing key gives false.
            if (sourceKey == null) return false;

            // Read unexpanded and written back with its kind, so an expandable string stays one.
            var value = sourceKey.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value == null) return false;

            // The copy is written before the delete, so a failure between the two leaves the value
            // in both places rather than in neither.
            using var disabledKey = Registry.CurrentUser.CreateSubKey(disabledPath);
            disabledKey.SetValue(item.Name, value, sourceKey.GetValueKind(item.Name));
            // Passing false means a value that is already gone raises no error.
            sourceKey.DeleteValue(item.Name, false);
            return true;
        }

        /// <summary>
        /// Moves a stored value back into its Run key, reversing DisableRegistryStartup.
        /// </summary>
        private bool EnableRegistryStartup(StartupItem item)
        {
            var keyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            var hive = item.Source == StartupSource.RegistryCurrentUser
                ? Registry.CurrentUser
                : Registry.LocalMachine;
            var hiveName = item.Source == StartupSource.RegistryCurrentUser ? "HKCU" : "HKLM";
            // For HKLM, the store of the native key is checked first; a name absent there is taken
            // from the WOW6432Node store.
            if (hiveName == "HKLM" && !HasValue(Registry.CurrentUser, $@"{DisabledRegKey}\HKLM_{keyPath.Replace('\\', '_')}", item.Name))
                keyPath = Wow64RunKey;
            var disabledPath = $@"{DisabledRegKey}\{hiveName}_{keyPath.Replace('\\', '_')}";

            using var disabledKey = Registry.CurrentUser.OpenSubKey(disabledPath, true);
            // A missing store key means nothing was ever disabled from this Run key.
            if (disabledKey == null) return false;

            // This is the same unexpanded read as in DisableRegistryStartup, so names such as
            // %ProgramFiles% come back exactly as written.
            var value = disabledKey.GetValue(item.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            if (value == null) return false;

            using var targetKey = hive.OpenSubKey(keyPath, true);
            targetKey?.SetValue(item.Name, value, disabledKey.GetValueKind(item.Name));
            disabledKey.DeleteValue(item.Name, false);
            return true;
        }

        /// <summary>
        /// True when the key exists and holds a value of that name; a missing key gives false.
        /// </summary>
        private static bool HasValue(RegistryKey hive, string keyPath, string name)
        {
            using var key = hive.OpenSubKey(keyPath, false);
            return key?.GetValue(name) != null;
        }

        /// <summary>
        /// Moves the live shortcut into the disabled folder, creating the folder on first use.
        /// File.Move throws when a file of that name is already there, which Disable turns into
        /// false.
        /// </summary>
        private bool DisableFolderStartup(StartupItem item)
        {
            // Command holds the live shortcut path, so the disabled folder sits next to the
            // Startup folder, e.g. "...\Startup_disabled_by_privovel".
            var disabledFolder = Path.GetDirectoryName(item.Command) + "_disabled_by_privovel";
            if (!Directory.Exists(disabledFolder))
            {
                Directory.CreateDirectory(disabledFolder);
            }

            // The shortcut keeps its file name, so EnableFolderStartup can move it back under the
            // same name.
            var destPath = Path.Combine(disabledFolder, Path.GetFileName(item.Command));
            File.Move(item.Command, destPath);
            return true;
        }

        /// <summary>
        /// Command is the path inside the disabled folder, and removing the suffix from its
        /// directory gives the original folder. For example,
        /// "...\Startup_disabled_by_privovel\App.lnk" goes back to "...\Startup\App.lnk".
        /// </summary>
        private bool EnableFolderStartup(StartupItem item)
        {
            var fileName = Path.GetFileName(item.Command);
            var originalFolder = Path.GetDirectoryName(item.Command)?.Replace("_disabled_by_privovel", "");

            // A shortcut that no longer exists in the disabled folder gives false instead of an
            // exception.
            if (originalFolder == null || !File.Exists(item.Command)) return false;

            var destPath = Path.Combine(originalFolder, fileName);
            File.Move(item.Command, destPath);
            return true;
        }

        /// <summary>
        /// Checks for an exact name match in SystemRequiredNames first, then for any keyword as a
        /// substring of the name or command; the first hit returns true.
        /// </summary>
        private bool IsSystemRequired(string name, string command)
        {
            if (SystemRequiredNames.Contains(name)) return true;

            foreach (var keyword in SystemRequiredKeywords)
            {
                if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                    command.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Finds an existing .exe in a command line by trying three forms in order. A result must
        /// exist on disk, otherwise the method gives null.
        /// </summary>
        private string? ResolveExePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;

            try
            {
                // A quoted path wins: for "\"C:\Program Files\App\app.exe\" --tray" the group is
                // C:\Program Files\App\app.exe. If that file does not exist, null is returned
                // without trying the other forms.
                var match = Regex.Match(command, @"""([^""]+\.exe)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    var path = match.Groups[1].Value;
                    return File.Exists(path) ? path : null;
                }

                // Unquoted commands are split on spaces, e.g. "C:\Tools\app.exe -min" yields
                // C:\Tools\app.exe. A path containing spaces fails here and is only found by the
                // whole-command check below when nothing follows it.
                var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    if (part.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(part))
                        return part;
                }

                if (command.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(command))
                    return command;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads the shortcut target through the WScript.Shell COM object with late binding. It
        /// returns null when the ProgID is not registered, when the target is empty or not an
        /// existing file, or when any call throws.
        /// </summary>
        private string? ResolveLnkTarget(string lnkPath)
        {
            try
            {
                var shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType == null) return null;

                dynamic? shell = Activator.CreateInstance(shellType);
                dynamic shortcut = shell!.CreateShortcut(lnkPath);
                var target = shortcut.TargetPath as string;

                if (!string.IsNullOrWhiteSpace(target) && File.Exists(target))
                    return target;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Uses the file's version resource, taking FileDescription first and then ProductName,
        /// trimmed. It gives null when neither is set or the file is missing.
        /// </summary>
        private string? GetFriendlyName(string? exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return null;

            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                if (!string.IsNullOrWhiteSpace(versionInfo.FileDescription))
                    return versionInfo.FileDescription.Trim();
                if (!string.IsNullOrWhiteSpace(versionInfo.ProductName))
                    return versionInfo.ProductName.Trim();
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap creates in ExtractAppIcon.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint hObject);

        /// <summary>
        /// Turns the file's associated icon into a WPF image by copying it from a GDI bitmap
        /// handle. The handle is freed in finally whether or not the copy succeeds, and any failure
        /// gives null.
        /// </summary>
        private System.Windows.Media.ImageSource? ExtractAppIcon(string? exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return null;

            try
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                if (icon == null) return null;

                using var bitmap = icon.ToBitmap();
                var hBitmap = bitmap.GetHbitmap();
                try
                {
                    var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap,
                        IntPtr.Zero,
                        System.Windows.Int32Rect.Empty,
                        System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                    // Freezing lets the image be used on threads other than the scan thread, such
                    // as the UI thread.
                    source.Freeze();
                    return source;
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
