/*
 * Manages three separate pieces of automatic behaviour. The first is a per-user auto-start entry
 * under the current user's Run registry key. The second is a repeating timer that raises the
 * static AutoCleanTriggered event. The third is a JSON settings file under roaming AppData. Saving
 * or loading settings doesn't touch the registry or the timer, so a caller must pass the loaded
 * values on to SetAutoStart and StartScheduledClean itself.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Timers;
using Microsoft.Win32;

namespace CleanMaster.Services;

public class AutoTaskService
{
    /// <summary>
    /// Static, so the instance in SettingsWindow and the one at startup share one timer.
    /// </summary>
    private static System.Timers.Timer? _cleanTimer;
    private readonly string _appName = "CleanMaster";
    private readonly string _appPath;

    public static event EventHandler<string>? AutoCleanTriggered;

    public AutoTaskService()
    {
        // The Run value is built from the running assembly's location, with every ".dll" in that
        // path replaced by ".exe". The same string is both written and compared.
        _appPath = Assembly.GetExecutingAssembly().Location;
        _appPath = _appPath.Replace(".dll", ".exe");
    }

    public bool IsAutoStartEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
            if (key == null) return false;
            var value = key.GetValue(_appName);
            // This is an exact, case-sensitive string comparison, so an entry pointing at the same
            // file with different casing or added quotes counts as not enabled.
            return value != null && value.ToString() == _appPath;
        }
        catch { }
        // Any registry error reads as disabled.
        return false;
    }

    public bool SetAutoStart(bool enable)
    {
        try
        {
            // The key is opened writable. A failure to open it, or any write error, returns false.
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            if (key == null) return false;

            if (enable)
            {
                key.SetValue(_appName, _appPath);
            }
            else
            {
                // The value is deleted only if it is present, so disabling when no entry exists
                // still returns true.
                var value = key.GetValue(_appName);
                if (value != null)
                    key.DeleteValue(_appName);
            }
            return true;
        }
        catch { return false; }
    }

    public void StartScheduledClean(int intervalHours)
    {
        // The timer field is static, so this stops and replaces whatever timer any instance
        // started before, leaving at most one running.
        StopScheduledClean();

        // The interval is computed in int milliseconds, e.g. 24 h gives 86,400,000 ms. It fits
        // only up to 596 hours, and zero or negative hours make the Timer constructor throw.
        _cleanTimer = new System.Timers.Timer(intervalHours * 60 * 60 * 1000);
        _cleanTimer.Elapsed += OnCleanTimerElapsed;
        // The timer first fires one interval after Start and then repeats every interval until it
        // is stopped.
        _cleanTimer.AutoReset = true;
        _cleanTimer.Start();
    }

    public void StopScheduledClean()
    {
        if (_cleanTimer != null)
        {
            _cleanTimer.Stop();
            // Disposing and nulling the timer makes IsScheduledCleanRunning report false
            // afterwards.
            _cleanTimer.Dispose();
            _cleanTimer = null;
        }
    }

    public bool IsScheduledCleanRunning()
    {
        return _cleanTimer != null && _cleanTimer.Enabled;
    }

    /// <summary>
    /// Without a SynchronizingObject, Elapsed runs on a thread-pool thread, so AutoCleanTriggered
    /// subscribers are called off the UI thread. The sender is the instance that started the timer.
    /// </summary>
    private void OnCleanTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        AutoCleanTriggered?.Invoke(this, "定时清理任务触发");
    }

    public bool SaveSettings(bool autoStart, int cleanInterval)
    {
        try
        {
            var settingsPath = GetSettingsPath();
            // The anonymous type's property names match SettingsData, which lets LoadSettings read
            // the file back.
            var settings = new { AutoStart = autoStart, CleanInterval = cleanInterval };
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(settingsPath, json);
            return true;
        }
        catch { return false; }
    }

    public (bool autoStart, int cleanInterval) LoadSettings()
    {
        try
        {
            var settingsPath = GetSettingsPath();
            if (File.Exists(settingsPath))
            {
                var json = File.ReadAllText(settingsPath);
                // Properties are matched by exact name. Missing ones keep their defaults of false
                // and 0.
                var settings = JsonSerializer.Deserialize<SettingsData>(json);
                if (settings != null)
                    return (settings.AutoStart, settings.CleanInterval);
            }
        }
        catch { }
        // These defaults apply when the file is missing, unreadable, malformed, or contains JSON
        // null.
        return (false, 24);
    }

    private string GetSettingsPath()
    {
        var appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CleanMaster");
        // The folder is created on every call if absent, so both save and load can rely on it.
        if (!Directory.Exists(appDataPath))
            Directory.CreateDirectory(appDataPath);
        return Path.Combine(appDataPath, "settings.json");
    }

    private class SettingsData
    {
        public bool AutoStart { get; set; }
        public int CleanInterval { get; set; }
    }
}
