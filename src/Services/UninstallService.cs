/*
 * Lists installed programs from the Uninstall registry keys of the machine (native and
 * WOW6432Node) and of the current user, and starts a program's uninstaller. Each subkey with a
 * DisplayName becomes an InstalledApp; update and hotfix entries are dropped, and entries are
 * merged by display name. An icon is found from DisplayIcon, from the install folder or from the
 * uninstall command, whose parsing is shared with Uninstall. Scanning runs on a thread pool
 * thread.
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
    public class UninstallService
    {
        /// <summary>
        /// Machine-wide keys, native first and then WOW6432Node; this order decides which entry a
        /// name keeps when both keys have it.
        /// </summary>
        private static readonly string[] UninstallRegPaths =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        /// <summary>
        /// Phrases that mark an app as a system component. IsSystemKeyword matches them as whole
        /// words, ignoring case.
        /// </summary>
        private static readonly HashSet<string> SystemKeywords = new(StringComparer.OrdinalIgnoreCase)
        {
            "Microsoft Visual C++",
            "Microsoft .NET",
            "Microsoft Edge",
            "Windows SDK",
            "DirectX",
            "Visual Studio",
            "Windows Driver",
            "Windows Update",
            "KB",
            "Hotfix",
            "Security Update",
            "Update for Windows"
        };

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(nint hObject);

        /// <summary>
        /// Scans HKLM native, then HKLM WOW6432Node, then HKCU into one dictionary keyed by display
        /// name, ignoring case, so "App" and "APP" merge into one entry.
        /// </summary>
        public Task<List<InstalledApp>> ScanAsync()
        {
            return Task.Run(() =>
            {
                var apps = new Dictionary<string, InstalledApp>(StringComparer.OrdinalIgnoreCase);

                foreach (var basePath in UninstallRegPaths)
                {
                    ScanRegistryHive(Registry.LocalMachine, basePath, apps);
                }

                ScanRegistryHive(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", apps);

                var result = new List<InstalledApp>();
                foreach (var app in apps.Values)
                {
                    // Entries without a name are left out of the result.
                    if (string.IsNullOrWhiteSpace(app.Name)) continue;
                    result.Add(app);
                }

                return result;
            });
        }

        /// <summary>
        /// Starts the uninstaller and returns as soon as the process is launched, without waiting
        /// for it to finish. The tuple carries false and a message when there is no command or
        /// starting fails.
        /// </summary>
        public (bool success, string message) Uninstall(InstalledApp app)
        {
            // The quiet command is used whenever it is not null.
            var commandToExecute = app.QuietUninstallString ?? app.UninstallString;
            if (string.IsNullOrWhiteSpace(commandToExecute))
            {
                return (false, "未找到卸载程序");
            }

            try
            {
                var (exePath, arguments) = ParseCommand(commandToExecute);

                // Shell execution lets Windows resolve a bare name such as msiexec.exe and show an
                // elevation prompt when the uninstaller requires one.
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = arguments,
                    UseShellExecute = true
                };

                using var process = Process.Start(startInfo);
                return (true, null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Adds one app per subkey. A failing subkey is skipped, and a missing or failing base key
        /// adds nothing.
        /// </summary>
        private void ScanRegistryHive(RegistryKey hive, string keyPath, Dictionary<string, InstalledApp> apps)
        {
            try
            {
                using var key = hive.OpenSubKey(keyPath, false);
                if (key == null) return;

                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    try
                    {
                        using var subKey = key.OpenSubKey(subKeyName, false);
                        if (subKey == null) continue;

                        var app = ReadAppFromKey(subKey, subKeyName);
                        if (app == null) continue;

                        if (IsWindowsUpdatePatch(app)) continue;

                        // For a name seen before, the stored app is kept unless its CanUninstall
                        // is false and the new one's is true; otherwise the earlier scan wins.
                        if (apps.TryGetValue(app.Name, out var existing))
                        {
                            if (!existing.CanUninstall && app.CanUninstall)
                            {
                                apps[app.Name] = app;
                            }
                        }
                        else
                        {
                            apps[app.Name] = app;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for subkeys without a non-blank DisplayName. Every other value is optional
        /// and stays null when absent.
        /// </summary>
        private InstalledApp? ReadAppFromKey(RegistryKey key, string subKeyName)
        {
            var name = key.GetValue("DisplayName")?.ToString()?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return null;

            var uninstallString = key.GetValue("UninstallString")?.ToString()?.Trim();
            var quietUninstallString = key.GetValue("QuietUninstallString")?.ToString()?.Trim();
            var publisher = key.GetValue("Publisher")?.ToString()?.Trim();
            var version = key.GetValue("DisplayVersion")?.ToString()?.Trim();
            var installDate = key.GetValue("InstallDate")?.ToString()?.Trim();
            var installLocation = key.GetValue("InstallLocation")?.ToString()?.Trim();
            var displayIcon = key.GetValue("DisplayIcon")?.ToString()?.Trim();

            // EstimatedSize is in kilobytes, so 2048 becomes 2,097,152 bytes; -1 marks a missing
            // or non-numeric size.
            long sizeBytes = -1;
            var sizeVal = key.GetValue("EstimatedSize");
            if (sizeVal != null && long.TryParse(sizeVal.ToString(), out var sizeInKb))
            {
                sizeBytes = sizeInKb * 1024;
            }

            // Either a SystemComponent DWORD of 1 or a keyword in the name marks the app; the
            // keyword test runs only when the flag is not set.
            var isSystemComponent = key.GetValue("SystemComponent") is int sc && sc == 1
                || IsSystemKeyword(name);

            var appIcon = ExtractIcon(displayIcon, installLocation, uninstallString);

            return new InstalledApp
            {
                Name = name,
                Publisher = publisher,
                Version = version,
                InstallDateRaw = installDate,
                SizeBytes = sizeBytes,
                UninstallString = uninstallString,
                QuietUninstallString = quietUninstallString,
                InstallLocation = installLocation,
                RegistryKeyPath = key.Name,
                IsSystemComponent = isSystemComponent,
                AppIcon = appIcon
            };
        }

        /// <summary>
        /// Example: "Security Update for Windows (KB5005565)" matches by its prefix, and "Tool
        /// (KB5005565)" matches by its KB number of six or more digits.
        /// </summary>
        private bool IsWindowsUpdatePatch(InstalledApp app)
        {
            if (string.IsNullOrWhiteSpace(app.Name)) return false;

            var name = app.Name;
            return name.StartsWith("Update for", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Security Update", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Hotfix", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(name, @"\bKB\d{6,}\b", RegexOptions.IgnoreCase);
        }

        private bool IsSystemKeyword(string name)
        {
            foreach (var keyword in SystemKeywords)
            {
                // A keyword must not run on into further letters, so "KB" does not match "Kbox".
                if (Regex.IsMatch(name, $"(?<![a-z]){Regex.Escape(keyword)}(?![a-z])", RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Splits a command into program and arguments: a leading quoted path, then "msiexec", then
        /// an unquoted path up to the first ".exe" that ends a word, then the first space.
        /// </summary>
        private (string exePath, string arguments) ParseCommand(string command)
        {
            command = command.Trim();
            
            if (command.StartsWith("\""))
            {
                int endQuote = command.IndexOf('"', 1);
                if (endQuote > 0)
                {
                    var exePath = command.Substring(1, endQuote - 1);
                    // Everything after the closing quote, trimmed, becomes the arguments. With no
                    // closing quote, the later rules handle the string, quote included.
                    var args = command.Length > endQuote + 1 ? command.Substring(endQuote + 1).Trim() : "";
                    return (exePath, args);
                }
            }
            
            if (command.StartsWith("msiexec", StringComparison.OrdinalIgnoreCase))
            {
                // Strips "msiexec" or "msiexec.exe", so "MsiExec.exe /X{...}" leaves "/X{...}".
                var args = Regex.Replace(command, @"^msiexec(\.exe)?", "", RegexOptions.IgnoreCase).Trim();
                return ("msiexec.exe", args);
            }
            
            var exe = Regex.Match(command, @"^(.+?\.exe)(?:\s+(.*))?$", RegexOptions.IgnoreCase);
            if (exe.Success)
            {
                return (exe.Groups[1].Value, exe.Groups[2].Value.Trim());
            }

            // Last resort for commands without ".exe": "rundll32 x.dll,Run" yields "rundll32" and
            // "x.dll,Run".
            var firstSpace = command.IndexOf(' ');
            if (firstSpace > 0)
            {
                return (command.Substring(0, firstSpace), command.Substring(firstSpace + 1).Trim());
            }
            
            // A command with no space is returned whole, with empty arguments.
            return (command, "");
        }

        /// <summary>
        /// Tries three sources in order and uses the first existing file: the DisplayIcon path, the
        /// first .exe directly in the install folder, then the program from the uninstall command.
        /// </summary>
        private System.Windows.Media.ImageSource? ExtractIcon(string? iconPath, string? installLocation, string? uninstallStr)
        {
            string? extractPath = ResolveIconPath(iconPath);

            if (extractPath == null && !string.IsNullOrWhiteSpace(installLocation))
            {
                try
                {
                    // Only the top folder is searched, and the first file returned is used, so
                    // which .exe supplies the icon depends on the order GetFiles returns.
                    var exeFiles = Directory.GetFiles(installLocation, "*.exe", SearchOption.TopDirectoryOnly);
                    if (exeFiles.Length > 0)
                        extractPath = exeFiles[0];
                }
                catch
                {
                }
            }

            if (extractPath == null && !string.IsNullOrWhiteSpace(uninstallStr))
            {
                var (exePath, _) = ParseCommand(uninstallStr);
                if (File.Exists(exePath))
                    extractPath = exePath;
            }

            if (extractPath == null) return null;

            return ExtractIconFromFile(extractPath);
        }

        private string? ResolveIconPath(string? iconPath)
        {
            if (string.IsNullOrWhiteSpace(iconPath)) return null;

            // Drops an icon index and quotes, so "\"C:\App\app.exe\",0" gives C:\App\app.exe.
            var cleanPath = iconPath.Split(',')[0].Trim().Trim('"');
            if (File.Exists(cleanPath))
                return cleanPath;

            return null;
        }

        /// <summary>
        /// Copies the file's associated icon into a WPF BitmapSource and frees the GDI handle from
        /// GetHbitmap in finally; any failure gives null.
        /// </summary>
        private System.Windows.Media.ImageSource? ExtractIconFromFile(string filePath)
        {
            try
            {
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(filePath);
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
                    // Freezing lets the image be used on the UI thread after the scan thread
                    // created it.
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
