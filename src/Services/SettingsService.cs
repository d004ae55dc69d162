/*
 * Keeps one process-wide AppSettings instance backed by a JSON file in the roaming
 * application-data folder. The lazily created singleton builds the file path, creates its folder
 * and loads the file. Load, SaveSettings and Reset replace the in-memory copy, and Save writes it
 * back indented. Read and write failures never throw: loading falls back to defaults and saving
 * returns false.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CleanMaster.Models;

namespace CleanMaster.Services
{
    /// <summary>
    /// 用户设置服务
    /// </summary>
    public class SettingsService
    {
        private static SettingsService? _instance;
        private static readonly object _lock = new object();
        private AppSettings _current;
        private readonly string _settingsPath;

        /// <summary>
        /// Property names match regardless of case when reading, so files whose key casing differs
        /// still load.
        /// </summary>
        static readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private SettingsService()
        {
            _settingsPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "LorvoRio",
                "settings.json");

            // 确保目录存在
            var dir = Path.GetDirectoryName(_settingsPath);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir!);
            }

            // Load also assigns _current, so Current is set before the constructor returns even
            // when the file is missing or invalid.
            _current = Load();
        }

        public static SettingsService Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists. The ??= inside the lock
                // keeps two racing threads from building two instances.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        _instance ??= new SettingsService();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 获取当前设置
        /// </summary>
        public AppSettings Current => _current;

        /// <summary>
        /// 加载设置
        /// </summary>
        public AppSettings Load()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    // Deserialize yields null for a file holding the JSON literal null, and
                    // malformed JSON throws into the catch. Both cases end in defaults.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json, _jsonOptions);
                    if (settings != null)
                    {
                        _current = settings;
                        return settings;
                    }
                }
            }
            catch { }

            // 返回默认设置
            _current = new AppSettings();
            return _current;
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public bool Save()
        {
            try
            {
                var json = JsonSerializer.Serialize(_current, _jsonOptions);
                File.WriteAllText(_settingsPath, json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public bool SaveSettings(AppSettings settings)
        {
            // A null argument is replaced by defaults, so Current never becomes null through this
            // path.
            _current = settings ?? new AppSettings();
            return Save();
        }

        /// <summary>
        /// 重置为默认设置
        /// </summary>
        public void Reset()
        {
            _current = new AppSettings();
            // The result of Save is ignored. The defaults stay in memory even when writing fails.
            Save();
        }
    }
}
