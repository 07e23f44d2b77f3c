/*
 * Runs one pending package upgrade and then restarts the kiosk. Main reads the job from the
 * registry and, unless there is none or it is already upgraded, kills the listed kiosk processes.
 * ExtractFile then backs up the parent folder of the updater, unpacks the zip over it and restores
 * the backup if copying fails, and CopyDirectory performs all of these copies. The outcome flags
 * and collected log lines are written back into the registry job, the log goes to a daily file,
 * and the launcher is started again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;

namespace UpdateProcess
{
    public class Program
    {
        protected static JavaScriptSerializer serializer = new JavaScriptSerializer();
        protected static List<string> ModuleNames = new List<string> { "KioskCommand", "KioskLauncher", "KioskClient", "KioskMonitor" };
        /// <summary>
        /// The folder of the running updater. The install root is its parent, and CopyDirectory
        /// never copies files that lie under this folder.
        /// </summary>
        protected static string currentPath = Path.GetDirectoryName(Assembly.GetAssembly(typeof(Program)).Location);
        protected static string GenerateLogPath()
        {
            // One folder per day under the parent's Log folder, created on first use; every run
            // that day appends to the same file.
            var logDir = $"{currentPath}\\..\\Log\\{DateTime.Now.ToString("yyyyMMdd")}";
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            return $"{logDir}\\UpdateProcess.Info.log";
        }

        protected static void Main(string[] args)
        {
            List<string> updateLogList = new List<string>();

            var model = RegistryHelper.UpdateJob;
            var logPath = GenerateLogPath();
            updateLogList.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] Model Info=[{serializer.Serialize(model)}]");
            // A null job, or one already marked upgraded, only logs and returns, without killing
            // or restarting anything.
            if (model == null || model.Upgraded)
            {
                updateLogList.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] Update Done");
                File.AppendAllLines(logPath, updateLogList.ToArray());
            }
            else
            {
                //關閉所有程序
                KillProcess(ref updateLogList);
                // Gives the killed processes time to exit and release their files before those
                // files are overwritten.
                System.Threading.Thread.Sleep(3000);
                try
                {
                    File.AppendAllLines(logPath, updateLogList.ToArray());
                    // The lines already written are cleared, so on failure Exceipton holds only
                    // the lines added by ExtractFile.
                    updateLogList.Clear();
                    #region 升版開始
                    if (ExtractFile(model, ref updateLogList))
                    {
                        model.Upgraded = true;
                        model.IsFail = false;
                        model.Exceipton = null;
                    }
                    else
                    {
                        model.IsFail = true;
                        model.Exceipton = string.Join(Environment.NewLine, updateLogList);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // Exceptions thrown out of ExtractFile, such as a missing zip or a Backup
                    // failure, land here.
                    updateLogList.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] ExtractFile err[{ex}]");
                    model.IsFail = true;
                    model.Exceipton = ex.ToString();
                }
                // The job is saved and the launcher started whether or not the upgrade succeeded;
                // a failed job keeps Upgraded false.
                RegistryHelper.UpdateJob = model;
                File.AppendAllLines(logPath, updateLogList.ToArray());
                Process.Start(RegistryHelper.GetStartModulePath());
            }
        }



        protected static void KillProcess(ref List<string> log)
        {
            // Names are matched without the .exe extension. A failed Kill, for example on a
            // process that already exited, is ignored, but its log line was added before the call.
            foreach (string processName in ModuleNames)
            {
                //直接用迴圈找到符合行程名稱為processName的行程，並把它殺掉
                foreach (Process aProcess in Process.GetProcessesByName(processName).ToList())
                {
                    try
                    {
                        log.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] Kill Process [{processName}:{aProcess.Id}] ");
                        aProcess.Kill();
                    }
                    catch
                    {
                    }
                }
            }
        }

        protected static void Backup(string backupPath, ref List<string> updateLog)
        {
            // Backs up the whole install root. Because backupPath lies inside that root,
            // CopyDirectory's folder filter is what keeps the backup from copying into itself.
            string basePath = Path.GetFullPath($"{currentPath}\\..");
            updateLog.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] BackupPath  [{backupPath}],From {basePath}");
            CopyDirectory(basePath, backupPath, ref updateLog);
        }

        protected static void RollBackup(string backupPath, ref List<string> updateLog)
        {
            // Copies the backup back over the install root, overwriting files; files added by the
            // package that are not in the backup remain.
            string basePath = Path.GetFullPath($"{currentPath}\\..");

            CopyDirectory(backupPath, basePath, ref updateLog);
            updateLog.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] Rollback  [{basePath}],From {backupPath}");
        }

        protected static bool ExtractFile(UpgradeInfoDataModel model, ref List<string> updateLog)
        {
            bool result = true;
            //檔案位置
            string zipPath = Path.Combine(currentPath, model.PackageName);

            updateLog.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}] Start Extract ZipFile  [{model.PackageName}]");
            updateLog.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}]  ZipFile FullPath [{zipPath}]");
            // OpenRead throws if the zip is missing; that happens before any backup and is caught
            // in Main.
            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                var parentPath = $"{currentPath}\\..";
                var extractPath = $"{currentPath}\\..\\{DateTime.Now.ToString("yyyyMMddHHmmss")}";
                var backupPath = Path.GetFullPath($"{currentPath}\\..\\backup{DateTime.Now.ToString("yyyyMMddHHmmss")}");
                //備份
                Backup(backupPath, ref updateLog);
                try
                {
                    //解壓縮到目錄
                    archive.ExtractToDirectory(extractPath);
                    // With throwOnError true, the first failed copy aborts into the catch below,
                    // which restores the backup.
                    CopyDirectory(extractPath, parentPath, ref updateLog, true);
                }
                catch (Exception ex)
                {
                    result = false;
                    updateLog.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}]  Extract File  Fail ;Message=[{ex}]");
                    RollBackup(backupPath, ref updateLog);
                }
                finally
                {
                    //移除暫存區
                    Directory.Delete(extractPath, true);
                    Directory.Delete(backupPath, true);
                }
            }
            if (result)
                File.Delete(zipPath);

            return result;
        }



        /// <summary>
        /// Copies files and subfolders recursively, overwriting existing files. A missing source
        /// folder does nothing.
        /// </summary>
        protected static void CopyDirectory(string SourceFolder, string DestinationFolder, ref List<string> updateLog, bool throwOnError = false)
        {
            if (Directory.Exists(SourceFolder))
            {
                if (!Directory.Exists(DestinationFolder))
                    Directory.CreateDirectory(DestinationFolder);
                string destinationFullPath = new DirectoryInfo(DestinationFolder).FullName;
                DirectoryInfo directory = new DirectoryInfo(SourceFolder);

                // Skips files that already sit in the destination folder and any file under the
                // updater's own folder.
                var filesList = directory.GetFiles().Where(f => Path.GetDirectoryName(f.FullName) != destinationFullPath&& !f.FullName.StartsWith(currentPath)).ToList();
                // Excluding the destination stops the recursion from entering a destination nested
                // inside the source, as happens with the backup folder.
                var folders = directory.GetDirectories().Where(d => d.FullName != destinationFullPath).ToList();
                foreach (var f in filesList)
                {
                    // With throwOnError false, the filter catches and logs the error and the loop
                    // moves on; with true, the filter declines and the exception leaves this call
                    // and every recursive caller.
                    try
                    {
                        if(f.FullName.Contains("UpdateProcess"))
                        {
                            continue;
                        }
                        File.Copy(f.FullName, $"{DestinationFolder}{Path.DirectorySeparatorChar}{f.Name}", true);
                        Console.WriteLine(string.Format("Move File From [{0}] to [{1}] ", f.FullName, $"{DestinationFolder}{Path.DirectorySeparatorChar}{f.Name}"));
                    }
                    catch (Exception ex) when (!throwOnError)
                    {
                        updateLog.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}]  Extract File  Fail ;Message=[{ex}]");
                    }
                }

                foreach (var f in folders)
                {
                    try
                    {
                        if (f.FullName.Contains("UpgradePackage"))
                        {
                            continue;
                        }
                        // The same throwOnError value is passed down, so nested failures follow
                        // the same rule.
                        CopyDirectory(f.FullName, $"{DestinationFolder}{Path.DirectorySeparatorChar}{f.Name}", ref updateLog, throwOnError);
                        Console.WriteLine(string.Format("Move Directory From [{0}] to [{1}] ", f.FullName, $"{DestinationFolder}{Path.DirectorySeparatorChar}{f.Name}"));
                    }
                    catch (Exception ex) when (!throwOnError)
                    {
                        updateLog.Add($"[{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}]  Extract File  Fail ;Message=[{ex}]");
                    }
                }
            }
        }


    }
}
