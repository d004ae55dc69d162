/*
 * Finds deletable files in a fixed set of temporary folders and deletes the ones a caller leaves
 * selected. The constructor builds the folder list once. ScanAsync walks each folder recursively
 * on a thread pool thread, skips files that are locked or marked System, and reports progress as a
 * percentage across all folders. CleanAsync deletes the selected items and counts the successes,
 * and each listed file starts selected with a description chosen from its folder path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CleanMaster.Models;

namespace CleanMaster.Services
{
    public class SystemTempCleanerService
    {
        /// <summary>
        /// Folders to scan, filled once by the constructor. Prefetch and WER are added only if they
        /// existed at that point; the other folders are checked for existence at scan time.
        /// </summary>
        private readonly List<string> _tempPaths = new();

        /// <summary>
        /// All files in every subfolder, as SearchOption.AllDirectories, but an unreadable subfolder
        /// is skipped instead of ending the walk.
        /// </summary>
        internal static readonly EnumerationOptions AllFiles = new()
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32
        };

        public SystemTempCleanerService()
        {
            InitializeTempPaths();
        }

        private void InitializeTempPaths()
        {
            // Path.GetTempPath ends in a separator, which is why the comparison below trims it
            // before matching.
            _tempPaths.Add(Path.GetTempPath());
            _tempPaths.Add(Environment.GetFolderPath(Environment.SpecialFolder.InternetCache));
            _tempPaths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
            // The user temp folder is usually LocalApplicationData\Temp itself, which is then not
            // read a second time.
            var localTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp");
            if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetTempPath()), localTemp, StringComparison.OrdinalIgnoreCase))
                _tempPaths.Add(localTemp);
            
            var prefetchPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
            if (Directory.Exists(prefetchPath))
                _tempPaths.Add(prefetchPath);
            
            var werPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "WER");
            if (Directory.Exists(werPath))
                _tempPaths.Add(werPath);
        }

        /// <summary>
        /// The list is filled inside Task.Run and returned only after every folder is done. A
        /// failure inside one folder ends just that folder's walk.
        /// </summary>
        public async Task<List<CleanItem>> ScanAsync(IProgress<int>? progress = null)
        {
            var items = new List<CleanItem>();
            var totalPaths = _tempPaths.Count;
            var currentPath = 0;

            await Task.Run(() =>
            {
                foreach (var tempPath in _tempPaths)
                {
                    try
                    {
                        if (!Directory.Exists(tempPath)) continue;
                        
                        var totalFiles = 0;
                        var processedFiles = 0;
                        
                        try
                        {
                            // Counting first lets progress be shown per file. If the count fails,
                            // 100 is used, and the path's percentage is capped at 100.
                            totalFiles = Directory.GetFiles(tempPath, "*.*", AllFiles).Length;
                        }
                        catch
                        {
                            totalFiles = 100;
                        }

                        // Because AllFiles skips no attributes, hidden and system files are listed
                        // too; system ones are dropped by IsSystemFile below.
                        foreach (var file in Directory.EnumerateFiles(tempPath, "*.*", AllFiles))
                        {
                            try
                            {
                                var fileInfo = new FileInfo(file);
                                
                                // IsFileLocked lets exceptions other than IOException through,
                                // such as on a file without read access. The catch below then
                                // skips that file as well.
                                if (IsFileLocked(fileInfo) || IsSystemFile(fileInfo)) continue;

                                items.Add(new CleanItem
                                {
                                    Name = fileInfo.Name,
                                    Path = fileInfo.FullName,
                                    Size = fileInfo.Length,
                                    Category = "系统临时文件",
                                    LastModified = fileInfo.LastWriteTime,
                                    IsSelected = true,
                                    Description = GetFileDescription(tempPath)
                                });
                            }
                            catch
                            {
                            }

                            processedFiles++;
                            // Progress is reported every 100 files. Example: in the second of five
                            // folders (currentPath 1), with 200 of 400 files done, fileProgress is
                            // 50 and the overall value is (100 + 50) / 5 = 30.
                            if (processedFiles % 100 == 0)
                            {
                                var fileProgress = Math.Min(100, (int)((double)processedFiles / totalFiles * 100));
                                var pathProgress = (int)((double)(currentPath * 100 + fileProgress) / totalPaths);
                                progress?.Report(pathProgress);
                            }
                        }
                    }
                    catch
                    {
                    }

                    currentPath++;
                    // After each folder, including skipped or failed ones, progress moves to that
                    // folder's share, e.g. 2 of 5 done gives 40.
                    progress?.Report((int)((double)currentPath / totalPaths * 100));
                }
            });

            return items;
        }

        /// <summary>
        /// Deletes each selected item whose file still exists and returns how many deletions
        /// succeeded; a file that fails to delete is skipped silently. An empty list deletes
        /// nothing and reports nothing.
        /// </summary>
        public async Task<int> CleanAsync(List<CleanItem> items, IProgress<int>? progress = null)
        {
            var deletedCount = 0;
            var totalItems = items.Count;

            await Task.Run(() =>
            {
                for (int i = 0; i < totalItems; i++)
                {
                    var item = items[i];
                    // A file that is already gone is not counted as deleted.
                    if (item.IsSelected && File.Exists(item.Path))
                    {
                        try
                        {
                            File.Delete(item.Path);
                            deletedCount++;
                        }
                        catch
                        {
                        }
                    }
                    // Progress is reported after every item, selected or not, so the last report
                    // is 100.
                    progress?.Report((int)((double)(i + 1) / totalItems * 100));
                }
            });

            return deletedCount;
        }

        /// <summary>
        /// Tries to open the file for reading with no sharing. Only an IOException, such as a
        /// sharing violation from another open handle, counts as locked.
        /// </summary>
        private bool IsFileLocked(FileInfo file)
        {
            try
            {
                using var stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                stream.Close();
            }
            catch (IOException)
            {
                return true;
            }
            return false;
        }

        private bool IsSystemFile(FileInfo file)
        {
            return (file.Attributes & FileAttributes.System) == FileAttributes.System;
        }

        private string GetFileDescription(string path)
        {
            // Checked in order, case-sensitively; "Temp" matches first, so the Windows
            // and local Temp folders all get this text.
            if (path.Contains("Temp")) return "临时文件,可安全删除";
            if (path.Contains("Prefetch")) return "预读取文件,清理可能影响启动速度";
            if (path.Contains("WER")) return "Windows错误报告文件";
            if (path == Environment.GetFolderPath(Environment.SpecialFolder.InternetCache)) return "Internet缓存文件";
            return "临时文件";
        }
    }
}
