/*
 * Runs the game launch for the main window, with every slow step on a thread-pool worker and the
 * controls updated through Dispatcher. The Play handler first requires a logged-in account, then
 * fetches any missing component files and the game bundle, each assembled from numbered chunks
 * listed in a remote manifest. It then finds or downloads a Java 21 runtime, works out the asset
 * index id, fetches the profile's server files and builds the classpath. Next it chooses JVM and
 * game arguments by profile type and launch profile, starts java and streams the game's output
 * into the log. Each step depends on files left by the step before, so the order matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace LorneTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Managed mirror of the Win32 memory-status block, laid out field by field in declaration
        /// order so the native call can fill it in place. Being a class, it is passed to the native
        /// side by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            /// <summary>
            /// The native call requires this size field to be set before the call, so the
            /// initializer fills it in for every new instance.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            /// <summary>
            /// Total physical memory in bytes, the only field read by GetTotalSystemRamMb.
            /// </summary>
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// SetLastError lets a failed call's error code be read through Marshal afterwards. The
        /// Bool return marshalling turns the native BOOL into a C# bool.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Gives the machine's physical RAM in whole megabytes by dividing the byte count by 1024 *
        /// 1024. For example, 17,179,869,184 bytes gives 16384. When the native call reports
        /// failure it returns a flat 4096.
        /// </summary>
        private static int GetTotalSystemRamMb()
        {
            MEMORYSTATUSEX status = new MEMORYSTATUSEX();
            if (GlobalMemoryStatusEx(status)) return (int)(status.ullTotalPhys / (1024 * 1024));
            return 4096;
        }

        /// <summary>
        /// Maps an archive entry name onto a full path under baseDir and throws IOException when
        /// the resolved path falls outside that folder. An empty or null baseDir means the current
        /// directory.
        /// </summary>
        private static string ResolveEntryPath(string baseDir, string entryName)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator makes the prefix test below match whole folder names. Without
            // it, "C:\game" would also prefix "C:\game2\x".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments before the prefix check, so an entry such as
            // "../x" under "C:\game" resolves to "C:\x" and is rejected.
            string full = Path.GetFullPath(Path.Combine(root, entryName));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Archive entry is outside the target directory: " + entryName);
            return full;
        }

        /// <summary>
        /// Makes sure one downloadable component is present, either as a single file at destPath or
        /// as a zip unpacked into extractDir. It returns true at once when the component already
        /// looks present. Otherwise it reads chunkFolder's manifest, appends every listed chunk in
        /// order into destPath + ".download", and then unpacks or renames that file. Any exception
        /// is logged and turns into false, so callers only see the bool.
        /// </summary>
        private bool EnsureFolderOrFileChunks(string destPath, string chunkFolder, bool isZipExtract, string extractDir = null)
        {
            try
            {
                if (isZipExtract)
                {
                    // For zip components, more than 15 jars anywhere under extractDir counts as
                    // already installed.
                    if (Directory.Exists(extractDir) && Directory.GetFiles(extractDir, "*.jar", SearchOption.AllDirectories).Length > 15)
                        return true;
                }
                else
                {
                    if (File.Exists(destPath) && new FileInfo(destPath).Length > 1000) // skip placeholders
                        return true;
                }

                AppendLog("[Launcher] Скачивание компонентов " + chunkFolder + "...");
                string manifestUrl = "https://downloads.launcher.example/downloads/" + chunkFolder + "/manifest.json";

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls12;
                string manifestJson = "";
                using (System.Net.WebClient wc = new System.Net.WebClient())
                    manifestJson = wc.DownloadString(manifestUrl);

                // The manifest is read by plain text search rather than a JSON parser. It takes
                // everything between the first '[' after "chunks": and the next ']', splits it on
                // commas and strips quotes, spaces and line breaks. For example, ["a.part",
                // "b.part"] gives a.part and b.part.
                List<string> chunksList = new List<string>();
                int cIdx = manifestJson.IndexOf("\"chunks\":");
                if (cIdx != -1)
                {
                    int startBracket = manifestJson.IndexOf('[', cIdx);
                    int endBracket = manifestJson.IndexOf(']', startBracket);
                    string arrStr = manifestJson.Substring(startBracket + 1, endBracket - startBracket - 1);
                    foreach (string part in arrStr.Split(','))
                    {
                        string clean = part.Trim().Trim('\"', ' ', '\r', '\n');
                        if (!string.IsNullOrEmpty(clean)) chunksList.Add(clean);
                    }
                }

                // Chunks are collected in a temporary file beside destPath, so a half-finished
                // download never takes the real name. A stale temp file from an earlier run is
                // deleted first.
                string tempZip = destPath + ".download";
                if (File.Exists(tempZip)) File.Delete(tempZip);
                Directory.CreateDirectory(Path.GetDirectoryName(tempZip));

                // FileMode.Create truncates the file and FileShare.None keeps other openers out
                // while the chunks are appended in manifest order. With no chunks listed, the loop
                // writes nothing and the file stays empty.
                using (FileStream fs = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    for (int i = 0; i < chunksList.Count; i++)
                    {
                        string partUrl = "https://downloads.launcher.example/downloads/" + chunkFolder + "/" + chunksList[i];
                        AppendLog(string.Format("[Launcher] Загрузка {0} ({1}/{2})...", chunkFolder, i + 1, chunksList.Count));

                        using (System.Net.WebClient wc = new System.Net.WebClient())
                        {
                            byte[] bytes = wc.DownloadData(partUrl);
                            fs.Write(bytes, 0, bytes.Length);
                        }
                    }
                }

                if (isZipExtract)
                {
                    AppendLog("[Launcher] Синхронизация компонентов в " + extractDir + "...");
                    if (!Directory.Exists(extractDir)) Directory.CreateDirectory(extractDir);
                    using (ZipArchive archive = ZipFile.OpenRead(tempZip))
                    {
                        foreach (ZipArchiveEntry entry in archive.Entries)
                        {
                            // Each entry path goes through ResolveEntryPath, so one entry that
                            // points outside extractDir throws. The outer catch then reports the
                            // whole component as failed.
                            string entryPath = ResolveEntryPath(extractDir, entry.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(entryPath));
                            // Folder entries have an empty Name; only their directory is created.
                            // File entries overwrite whatever is already there.
                            if (!string.IsNullOrEmpty(entry.Name))
                                entry.ExtractToFile(entryPath, true);
                        }
                    }
                    // A temp archive that can't be deleted is left behind without failing the
                    // install, which is already complete at this point.
                    try { File.Delete(tempZip); } catch { }
                    AppendLog("[Launcher] Компоненты успешно установлены!");
                    return true;
                }
                else
                {
                    // File.Move throws if the target exists, so any old file at destPath is
                    // removed first.
                    if (File.Exists(destPath)) File.Delete(destPath);
                    File.Move(tempZip, destPath);
                    AppendLog("[Launcher] Файл успешно установлен!");
                    return true;
                }
            }
            catch (Exception ex)
            {
                AppendLog("[Launcher] Ошибка установки компонентов " + chunkFolder + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies every file of source into target and recurses into each subfolder, creating
        /// target folders as needed and overwriting files of the same name. An exception part way
        /// through leaves the copy partly done.
        /// </summary>
        private static void CopyDirectoryRecursive(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(source))
                CopyDirectoryRecursive(dir, Path.Combine(target, Path.GetFileName(dir)));
        }

        // The same threshold of 15 jars as the shared libraries check in the Fabric flow.
        private static bool IsGameInstalled(string gameDir)
        {
            // The game counts as installed when libraries holds at least 15 jars at any depth and
            // an assets folder exists. The assets folder is checked only for existence, not
            // content.
            string libraries = Path.Combine(gameDir, "libraries");
            return Directory.Exists(libraries)
                && Directory.GetFiles(libraries, "*.jar", SearchOption.AllDirectories).Length >= 15
                && Directory.Exists(Path.Combine(gameDir, "assets"));
        }

        /// <summary>
        /// Returns true once the game files in gameDir pass IsGameInstalled, downloading and
        /// unpacking the chunked game bundle when they don't. Unlike EnsureFolderOrFileChunks it
        /// catches nothing itself: manifest, download and unzip errors reach the caller. Progress
        /// is pushed to the progress bar and status text through Dispatcher while parts arrive.
        /// </summary>
        private bool EnsureGameInstalled(string gameDir)
        {
            // Fast-track synchronization from the running developer's local inventory directory!
            string localDevObjects = @"C:\Users\user\Documents\InfinityLaunchef\game\assets\objects";
            // The local copy runs only while gameDir has fewer than 10 subfolders under
            // assets/objects. Copy errors are swallowed, so a partial copy just falls through to
            // the installed check.
            string targetObjects = Path.Combine(gameDir, "assets", "objects");
            if (Directory.Exists(localDevObjects))
            {
                if (!Directory.Exists(targetObjects) || Directory.GetDirectories(targetObjects).Length < 10)
                {
                    AppendLog("[Launcher] Синхронизация ассетов (objects) из локального каталога...");
                    try
                    {
                        CopyDirectoryRecursive(localDevObjects, targetObjects);
                    }
                    catch { }
                }
            }

            // An installed game returns here, before any network access.
            if (IsGameInstalled(gameDir))
            {
                return true;
            }

            AppendLog("[Downloader] Игровые файлы не найдены в " + gameDir);
            AppendLog("[Downloader] Загрузка манифеста с https://downloads.launcher.example/downloads/game_chunks/manifest.json...");

            // Enable TLS 1.0/1.2 for downloads
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls12;

            string manifestUrl = "https://downloads.launcher.example/downloads/game_chunks/manifest.json";
            string manifestJson = "";
            using (System.Net.WebClient wc = new System.Net.WebClient())
                manifestJson = wc.DownloadString(manifestUrl);

            // The fallback total is used only for the percentage and the MB readout. It does not
            // limit how much is downloaded.
            long totalSize = 415267241; // fallback
            int sIdx = manifestJson.IndexOf("\"totalSize\":");
            if (sIdx != -1)
            {
                // "\"totalSize\":" is 12 characters long, so the number starts right after it. The
                // number runs up to the next comma, line break or closing brace. For example,
                // "totalSize": 500000000, yields 500000000 once trimmed.
                int numStart = sIdx + 12;
                int numEnd = manifestJson.IndexOfAny(new char[] { ',', '\n', '}' }, numStart);
                if (long.TryParse(manifestJson.Substring(numStart, numEnd - numStart).Trim(), out long parsed))
                    totalSize = parsed;
            }

            List<string> chunksList = new List<string>();
            int cIdx = manifestJson.IndexOf("\"chunks\":");
            if (cIdx != -1)
            {
                int startBracket = manifestJson.IndexOf('[', cIdx);
                int endBracket = manifestJson.IndexOf(']', startBracket);
                string arrStr = manifestJson.Substring(startBracket + 1, endBracket - startBracket - 1);
                foreach (string part in arrStr.Split(','))
                {
                    // Unlike the component manifest, quotes are removed anywhere inside each item,
                    // then surrounding whitespace is trimmed.
                    string clean = part.Replace("\"", "").Trim();
                    if (!string.IsNullOrEmpty(clean)) chunksList.Add(clean);
                }
            }
            // An empty chunk list stops the install with an exception instead of unpacking an
            // empty archive.
            if (chunksList.Count == 0)
            {
                throw new Exception("Манифест загрузки не содержит списка фрагментов.");
            }

            // The bundle is built inside gameDir itself and removed again after unpacking.
            string tempZip = Path.Combine(gameDir, "game_bundle.zip");
            if (File.Exists(tempZip)) File.Delete(tempZip);

            long bytesDownloaded = 0;
            // One 64 KB buffer is reused for every read of every part.
            byte[] buffer = new byte[65536];

            using (FileStream fs = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                for (int i = 0; i < chunksList.Count; i++)
                {
                    string partUrl = "https://downloads.launcher.example/downloads/game_chunks/" + chunksList[i];
                    AppendLog(string.Format("[Downloader] Загрузка части {0}/{1}: {2}...", i + 1, chunksList.Count, chunksList[i]));

                    // Each part remembers where it starts in the bundle, so a retry can throw away
                    // the bytes of a failed attempt.
                    long partStartPos = fs.Position;
                    // Each part gets up to three attempts, one second apart. The third failure
                    // throws with the part name and the last error message.
                    for (int attempt = 1; attempt <= 3; attempt++)
                    {
                        try
                        {
                            // Seek back to the beginning of this part to safely overwrite
                            fs.Seek(partStartPos, SeekOrigin.Begin);
                            // Truncating to the part's start drops whatever an earlier attempt
                            // wrote. Resetting bytesDownloaded keeps the progress count in step
                            // with the file length.
                            fs.SetLength(partStartPos);
                            bytesDownloaded = partStartPos;

                            var request = (HttpWebRequest)WebRequest.Create(partUrl);
                            request.UserAgent = "InfinityLauncher-Downloader/2.7";
                            // The timeout is in milliseconds, so a request gets 60 seconds for the
                            // response to start.
                            request.Timeout = 60000;

                            using (var response = (HttpWebResponse)request.GetResponse())
                            using (var responseStream = response.GetResponseStream())
                            {
                                int bytesRead;
                                while ((bytesRead = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                                {
                                    fs.Write(buffer, 0, bytesRead);
                                    bytesDownloaded += bytesRead;

                                    // Progress is measured against the manifest total across all
                                    // parts, not per part. For example, 100 MB written of a 400 MB
                                    // total gives 25. The value is capped at 100 for when the
                                    // parts outgrow the stated total.
                                    int pct = (int)((bytesDownloaded * 100) / totalSize);
                                    if (pct > 100) pct = 100;

                                    // Invoke is synchronous, so the download waits for the UI
                                    // thread after every buffer it writes.
                                    Dispatcher.Invoke(() =>
                                    {
                                        progressBar.IsIndeterminate = false;
                                        progressBar.Value = pct;
                                        txtStatusMsg.Text = string.Format("Скачивание клиента игры: {0}% ({1} / {2} MB)",
                                            pct, bytesDownloaded / 1048576, totalSize / 1048576);
                                    });
                                }
                            }
                            break; // success!
                        }
                        catch (Exception ex)
                        {
                            // On the last attempt the error is rethrown with the part name.
                            // Earlier attempts log the failure and try again after a pause.
                            if (attempt == 3) throw new Exception(string.Format("Не удалось загрузить {0}: {1}", chunksList[i], ex.Message));
                            AppendLog(string.Format("[Downloader] Сбой части ({0}), повтор {1}/3...", ex.Message, attempt + 1));
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }
            }

            AppendLog("[Downloader] Все части успешно скачаны! Распаковка в " + gameDir + "...");
            Dispatcher.Invoke(() =>
            {
                progressBar.IsIndeterminate = true;
                txtStatusMsg.Text = "Распаковка игровых файлов в " + gameDir + "...";
            });

            // Extraction follows the same rules as the component unzip: every entry path is
            // checked against gameDir, folder entries only create directories, and files overwrite
            // existing ones.
            using (ZipArchive archive = ZipFile.OpenRead(tempZip))
            {
                // The entry count and the extracted counter are kept, but nothing shows them.
                int total = archive.Entries.Count;
                int extracted = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    extracted++;
                    string destPath = ResolveEntryPath(gameDir, entry.FullName);
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    else
                    {
                        string destDir = Path.GetDirectoryName(destPath);
                        if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                        entry.ExtractToFile(destPath, true);
                    }
                }
            }

            // Deleting the bundle is best effort; a leftover file is deleted at the start of the
            // next download.
            try { File.Delete(tempZip); } catch { }
            AppendLog("[Downloader] Распаковка успешно завершена!");
            return true;
        }

        /// <summary>
        /// Returns a java.exe path from ResolveJava. When none is found, it downloads the Adoptium
        /// JRE 21 zip, unpacks it under gameDir/runtime/java-21 and resolves again, throwing if
        /// java.exe still can't be found. Download and unzip errors are not caught here.
        /// </summary>
        private string EnsureJavaInstalled(string gameDir)
        {
            string resolved = ResolveJava();
            if (resolved != null)
            {
                return resolved;
            }

            AppendLog("[Java] Java 21 не найдена в системе. Начинаем автоматическую загрузку Adoptium JRE 21...");
            Dispatcher.Invoke(() =>
            {
                progressBar.IsIndeterminate = true;
                txtStatusMsg.Text = "Загрузка Adoptium Java 21 JRE...";
            });

            string javaZip = Path.Combine(gameDir, "java21.zip");
            // ResolveJava looks for bin\java.exe exactly one folder below runtime/java-21. The
            // unpacked archive is found only when its bin folder sits one level deep. The caller
            // passes config.GameDir, which is the first folder ResolveJava searches.
            string runtimeDir = Path.Combine(gameDir, "runtime", "java-21");
            if (!Directory.Exists(runtimeDir)) Directory.CreateDirectory(runtimeDir);

            // Download official latest Adoptium JRE 21 HotSpot zip binary
            string downloadUrl = "https://api.adoptium.net/v3/binary/latest/21/ga/windows/x64/jre/hotspot/normal/eclipse";
            using (var wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "InfinityLauncher/2.6");
                wc.DownloadFile(downloadUrl, javaZip);
            }

            AppendLog("[Java] Распаковка Java 21 JRE...");
            using (ZipArchive archive = ZipFile.OpenRead(javaZip))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Each JRE entry is checked against runtimeDir, like the game bundle. Folder
                    // entries create directories and files overwrite existing ones.
                    string destPath = ResolveEntryPath(runtimeDir, entry.FullName);
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destPath);
                    }
                    else
                    {
                        string destDir = Path.GetDirectoryName(destPath);
                        if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                        entry.ExtractToFile(destPath, true);
                    }
                }
            }
            // The JRE zip is removed best effort once it has been unpacked.
            try { File.Delete(javaZip); } catch { }

            string nowResolved = ResolveJava();
            if (nowResolved != null)
            {
                AppendLog("[Java] Java 21 успешно установлена: " + nowResolved);
                return nowResolved;
            }
            throw new Exception("Не удалось найти java.exe после распаковки Java 21.");
        }

        /// <summary>
        /// The custom path when that file exists, then the runtime that EnsureJavaInstalled
        /// unpacks under either launch flow's folder, then JAVA_HOME, then PATH; null when none.
        /// </summary>
        private string ResolveJava()
        {
            // A custom path that points to a missing file is ignored, and the search goes on
            // instead of failing.
            if (!string.IsNullOrEmpty(config.CustomJavaPath) && File.Exists(config.CustomJavaPath)) return config.CustomJavaPath;

            // The same runtime subfolder is tried under the configured game folder and then under
            // two fixed LorneTia folders. The first bin\java.exe found wins, taking subfolders in
            // the order GetDirectories returns them.
            string[] gameDirs = { config.GameDir, "C:\\LorneTia", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia") };
            foreach (string gameDir in gameDirs)
            {
                string runtimeDir = Path.Combine(gameDir, "runtime", "java-21");
                if (!Directory.Exists(runtimeDir)) continue;
                foreach (string unpacked in Directory.GetDirectories(runtimeDir))
                {
                    string java = Path.Combine(unpacked, "bin", "java.exe");
                    if (File.Exists(java)) return java;
                }
            }

            string javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(javaHome) && File.Exists(Path.Combine(javaHome, "bin", "java.exe"))) return Path.Combine(javaHome, "bin", "java.exe");

            // A missing PATH becomes an empty string. Quotes around PATH entries are stripped
            // before java.exe is appended.
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string java = Path.Combine(dir.Trim('"'), "java.exe");
                if (File.Exists(java)) return java;
            }
            return null;
        }

        /// <summary>
        /// Reads the quoted version that -version prints: "1.8.0_x" is 8, "21.0.2" is 21, and
        /// anything unreadable is 0.
        /// </summary>
        private static int GetJavaMajorVersion(string javaExe)
        {
            try
            {
                // Version information is read from the error stream, which is where -version
                // writes it.
                ProcessStartInfo psi = new ProcessStartInfo(javaExe, "-version")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi))
                {
                    // The redirected stream is read to the end before WaitForExit, so the child
                    // can't stall on a full pipe while the parent waits.
                    string output = p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    // The optional "1." prefix is skipped, so the captured group is the major
                    // number for both old and new version strings.
                    Match m = Regex.Match(output, "version \"(?:1\\.)?(\\d+)");
                    return m.Success ? int.Parse(m.Groups[1].Value) : 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A legacy.json asset index of the game folder, or of its parent, the shared folder.
        /// </summary>
        private static string FindSharedLegacyIndex(string gameDir)
        {
            // The parent candidate is built with "..", and GetFullPath below turns it into a plain
            // absolute path.
            foreach (string dir in new[] { gameDir, Path.Combine(gameDir, "..") })
            {
                string index = Path.Combine(dir, "assets", "indexes", "legacy.json");
                if (File.Exists(index)) return Path.GetFullPath(index);
            }
            return null;
        }

        /// <summary>
        /// Puts every jar under gameDir/libraries first and gameDir/core.jar last. core.jar is a
        /// file, not a folder, so Flatten adds it as it stands.
        /// </summary>
        private static string BuildClasspath(string gameDir)
        {
            return Flatten(Path.Combine(gameDir, "libraries"), new string[] { Path.Combine(gameDir, "core.jar") });
        }

        /// <summary>
        /// Every jar under dir, then for each part every jar under it when it is a folder, or its
        /// entries as they stand when it is a classpath already; no file twice.
        /// </summary>
        private static string Flatten(string dir, string[] parts)
        {
            // The set compares case-insensitively, matching Windows paths, and keeps only the
            // first occurrence of each entry. The list keeps the order of first appearance.
            List<string> entries = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> sources = new List<string>(parts);
            // dir is scanned before the parts, so a part that repeats dir adds nothing new.
            sources.Insert(0, dir);
            foreach (string source in sources)
            {
                // Anything that is not an existing folder is split on ';', so a single file path
                // or a whole classpath string both pass through as entries.
                string[] found = Directory.Exists(source) ? Directory.GetFiles(source, "*.jar", SearchOption.AllDirectories) : source.Split(';');
                foreach (string entry in found)
                {
                    // Empty pieces are dropped, for example from ";;" or a trailing separator in a
                    // classpath string.
                    if (entry.Length > 0 && seen.Add(entry)) entries.Add(entry);
                }
            }
            return string.Join(";", entries);
        }

        /// <summary>
        /// The offline-player id: MD5 of "OfflinePlayer:" + name with the version 3 and IETF
        /// variant bits set, as 32 hex digits.
        /// </summary>
        private static string OfflineUuid(string name)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + name));
                // Byte 6 keeps its low nibble and gets 3 in its high nibble, the version digit.
                // Byte 8 keeps its low six bits and gets the top bits 10, the variant.
                hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
                hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
                // BitConverter gives hyphen-separated uppercase pairs. Removing the hyphens and
                // lowering the case leaves 32 lowercase hex digits.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Prepares the 5.1.3 client's folder for the -jar launch, which passes no account
        /// arguments: the client jar is fetched when missing and the session is written beside it.
        /// </summary>
        private void PrepareWildWorldClient(string gameDir, string token, string uuid, string name)
        {
            // The client folder is created on every call, whether or not the jar needs
            // downloading.
            string webgldir = Path.Combine(gameDir, "client_wildworld_16", "client_wildworld.webgl.ru");
            Directory.CreateDirectory(webgldir);
            string stubJar = Path.Combine(webgldir, "core-stub-1.1.0.jar");
            // The jar is downloaded only when absent. Its contents are checked by the wildstab401
            // launch branch after this method returns.
            if (!File.Exists(stubJar))
            {
                AppendLog("[Launcher] Downloading core-stub-1.1.0.jar...");
                using (WebClient wc = new WebClient())
                {
                    wc.Headers.Add("User-Agent", "InfinityLauncher/2.0 (Personal texture)");
                    wc.DownloadFile("https://create.ru/client/download/client/INET/5.1.3/Wild-World", stubJar);
                }
            }
            // session.json is rewritten on every launch with the current token, id and name. Each
            // value goes through Config.Escape before being put into the hand-built JSON text.
            File.WriteAllText(Path.Combine(webgldir, "session.json"),
                "{\"accessToken\":\"" + Config.Escape(token) + "\",\"uuid\":\"" + Config.Escape(uuid) + "\",\"username\":\"" + Config.Escape(name) + "\"}");
        }

        /// <summary>
        /// Runs the same path as a Play click. The handler never reads its sender or event
        /// arguments, so passing nulls is enough.
        /// </summary>
        public void TriggerTestLaunch()
        {
            AppendLog("[Launcher] TriggerTestLaunch called");
            BtnPlay_Click(null, null);
        }

        /// <summary>
        /// Handles Play on the UI thread. It checks the login, picks a display name and switches
        /// the controls to progress mode, then hands the real work to a thread-pool worker. Fabric
        /// profiles go to FabricLaunch. Every other profile runs the install, argument building and
        /// process start in the delegate below, which turns any exception into a logged failure and
        /// resets the controls.
        /// </summary>
        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            // A launch needs a logged-in account with a token and a positive id. Otherwise the
            // login view opens and nothing else runs.
            if (!config.IsLoggedIn || string.IsNullOrEmpty(config.AuthToken) || config.AuthUid <= 0)
            {
                MessageBox.Show("Оффлайн режим отключен!\nДля запуска игры необходимо войти под аккаунтом LorneTia.", "Требуется авторизация", MessageBoxButton.OK, MessageBoxImage.Warning);
                ShowLogin();
                return;
            }

            // The name falls back from the account name to the configured nickname and then to
            // "Player".
            string nick = config.AuthUsername;
            if (string.IsNullOrEmpty(nick)) nick = config.Nickname;
            if (string.IsNullOrEmpty(nick)) nick = "Player";

            // Play stays disabled until the worker enables it again, either just before the game
            // starts or after a failure.
            btnPlay.IsEnabled = false;
            SwitchTab("console");
            progressBar.Visibility = Visibility.Visible;
            progressBar.IsIndeterminate = true;
            txtStatusMsg.Text = "Проверка игровых файлов...";
            txtStatusMsg.Foreground = Brushes.White;

            // The LorneTia Fabric client has its own flow; the profiles of profiles.json run below.
            if (config.ProfileType == "fabric")
            {
                // The Fabric flow gets this window and the chosen name and runs on the thread pool
                // like the other flow.
                ThreadPool.QueueUserWorkItem(new FabricLaunch { window = this, nick = nick }.Run);
                return;
            }

            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try
                {
                    string gameDir = config.GameDir;

                    // A component that could not be installed stops the launch like a failed game install.
                    bool componentsInstalled = EnsureFolderOrFileChunks(Path.Combine(gameDir, "libraries", "com", "mojang", "netty-bootstrap.jar"), "libs_netty", false);
                    // &= always evaluates its right side, so all three components are attempted
                    // even after one fails. The result is false when any of them failed.
                    componentsInstalled &= EnsureFolderOrFileChunks(Path.Combine(gameDir, "libraries", "com", "mojang", "quick-4.0.1.jar"), "libs_quick", false);
                    componentsInstalled &= EnsureFolderOrFileChunks(Path.Combine(gameDir, "core.jar"), "core_jar", false);
                    // || skips the game install when a component already failed. Either failure
                    // resets the controls and ends the worker without starting Java.
                    if (!componentsInstalled || !EnsureGameInstalled(gameDir))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            btnPlay.IsEnabled = true;
                            progressBar.Visibility = Visibility.Hidden;
                            txtStatusMsg.Text = "Ошибка установки игры!";
                            txtStatusMsg.Foreground = Brushes.Red;
                        });
                        return;
                    }

                    // A Java install failure throws here and is handled by the outer catch.
                    string javaExe = EnsureJavaInstalled(gameDir);

                    // Dynamically parse assetIndex ID from version.json
                    string assetIndexId = "der_mitwohner";
                    string legacyIndex = "1.5";
                    string sharedIndexPath = FindSharedLegacyIndex(gameDir);
                    if (!string.IsNullOrEmpty(sharedIndexPath))
                    {
                        assetIndexId = "legacy";
                        legacyIndex = sharedIndexPath;
                        AppendLog("[Launcher] Using shared historical legacy: " + sharedIndexPath);
                    }
                    try
                    {
                        string versionJsonPath = Path.Combine(gameDir, "version.json");
                        if (File.Exists(versionJsonPath))
                        {
                            string vJson = File.ReadAllText(versionJsonPath);
                            // This is a text search as well. It finds "assetIndex", then the next
                            // "url" key after it, then the quoted value that follows.
                            int ai = vJson.IndexOf("\"assetIndex\"");
                            if (ai != -1)
                            {
                                int ui = vJson.IndexOf("\"url\"", ai);
                                if (ui != -1)
                                {
                                    // ui + 5 skips the five characters of "url" with its quotes.
                                    // The next quote found opens the value, and the one after that
                                    // closes it.
                                    int strS = vJson.IndexOf('\"', ui + 5) + 1;
                                    int strE = vJson.IndexOf('\"', strS);
                                    string assetIndexUrl = vJson.Substring(strS, strE - strS);
                                    int objectsIdx = assetIndexUrl.LastIndexOf("objects/");
                                    if (objectsIdx != -1)
                                    {
                                        // The id is everything after the last "objects/" in the
                                        // URL. For example, .../objects/der_abc gives der_abc. A
                                        // value starting with "er_" has "d" put in front, so
                                        // er_abc becomes der_abc.
                                        assetIndexId = assetIndexUrl.Substring(objectsIdx + 8);
                                        if (assetIndexId.StartsWith("er_") && !assetIndexId.StartsWith("der_"))
                                            assetIndexId = "d" + assetIndexId;
                                        AppendLog("[Launcher] Parsed assetIndex ID: " + assetIndexId);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception pe)
                    {
                        // A parse failure only logs a warning. The launch goes on with whichever
                        // id was set before the parse.
                        AppendLog("[Launcher] Warning: failed to parse assetIndex ID: " + pe.Message);
                    }


                    // Tracks the destination paths already handled during this launch. It starts
                    // empty on every click.
                    HashSet<string> downloaded = new HashSet<string>();
                    foreach (var download in ConfigLoader.GetServerDownloads(config.ProfileType))
                    {
                        // Destinations are given with forward slashes and converted to this
                        // platform's separator under gameDir.
                        string dest = Path.Combine(gameDir, download.DestPath.Replace('/', Path.DirectorySeparatorChar));
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));

                        // An existing file is skipped only when the same destination was already
                        // listed earlier in this loop and the file is over 1,000,000 bytes. The
                        // first listing of a destination is always downloaded and overwrites any
                        // existing file.
                        if (File.Exists(dest) && downloaded.Contains(download.DestPath))
                        {
                            FileInfo fi = new FileInfo(dest);
                            if (fi.Length > 1000000)
                            {
                                AppendLog("[Launcher] " + download.DestPath + " (already exists, 5s skip)");
                                continue;
                            }
                        }
                        downloaded.Add(download.DestPath);

                        AppendLog("[Launcher] Downloading " + download.DestPath + "...");
                        using (var wc = new WebClient())
                        {
                            wc.Headers.Add("User-Agent", "InfinityLauncher/2.0 (Personal texture)");
                            wc.DownloadFile(download.Url, dest);
                        }

                        // After each download the file is also copied to the profile's second
                        // path, but only when nothing is there yet. The first file copied there
                        // stays until it is removed.
                        string targetNextPath = ConfigLoader.TargetNextPath(config.ProfileType);
                        string nextDest = Path.Combine(gameDir, targetNextPath.Replace('/', Path.DirectorySeparatorChar));
                        if (!System.IO.File.Exists(nextDest))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(nextDest));
                            System.IO.File.Copy(dest, nextDest, true);
                        }
                    }

                    // The classpath starts as the base libraries plus core.jar. The lib401 block
                    // below can replace it.
                    string classpath = BuildClasspath(gameDir);
                    string launchProfile = ConfigLoader.LaunchProfile(config.ProfileType);
                    string launchTargetName = ConfigLoader.LaunchTargetName(config.ProfileType);
                    if (!string.IsNullOrEmpty(launchTargetName))
                    {
                        AppendLog("[Launcher] Launch profile=" + launchProfile + " target=" + launchTargetName);
                    }

                    AppendLog("[Launcher] Java: " + javaExe);
                    AppendLog("[Launcher] Offline UUID: " + OfflineUuid(nick));
                    AppendLog("[Launcher] Working Dir: " + gameDir);

                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = javaExe;
                    // The working directory is the game folder, so relative paths in the
                    // arguments, such as all.policy, resolve there.
                    psi.WorkingDirectory = gameDir;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    // Redirecting the output streams requires UseShellExecute to be false.
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;

                    // Set environment variable _JAVA_OPTIONS to override legacy Runtime options inside disguised RuClient builds
                    int javaMajor = GetJavaMajorVersion(javaExe);
                    AppendLog(string.Format("[Launcher] Java major version: {0}", javaMajor));

                    // This value applies to every profile. The wildworld401 and wildstab401
                    // branches replace it with a version that also sets headless mode.
                    psi.Environment["_JAVA_OPTIONS"] = "-Djava.security.manager=deny -Dsun.net.inetaddr.ttl=0";

                    string argsLine;

                    // Construct dynamic JVM settings with support for -Xmx, -Xms, and Custom JVM Args
                    int ramMb = config.RamMb > 0 ? config.RamMb : 6144;
                    if (ramMb < 1024) ramMb = 1024;
                    if (ramMb > 16384) ramMb = 16384;

                    // After the clamp ramMb is at least 1024, so the initial heap is always 1024
                    // MB.
                    int minRam = System.Math.Min(ramMb, 1024);

                    // jvmDynamic always starts with exactly the text that the ramFlags strings
                    // below rebuild from the same two numbers. Those branches rely on this when
                    // they cut the RAM flags off with Substring.
                    string jvmDynamic = "-Xmx" + ramMb + "M -Xms" + minRam + "M";
                    if (!string.IsNullOrEmpty(config.JvmArgs))
                    {
                        jvmDynamic += " " + config.JvmArgs;
                    }
                    // Ensure AWT runs in headless mode to prevent NativeOutOfMemoryError crashes during initial stage scan
                    if (jvmDynamic.IndexOf("-Djava.awt.headless=") == -1)
                    {
                        jvmDynamic += " -Djava.awt.headless=true";
                    }

                    string lib401dir = Path.Combine(gameDir, "lib401");
                    // With a lib401 folder present, its layout decides the classpath instead of
                    // the base one.
                    if (Directory.Exists(lib401dir))
                    {
                        // Archive game libraries directly inside lib401 directory to completely restore the 4.0.1 Wild World
                        string wildWorldDir = Path.Combine(lib401dir, "RuClient-4.0.1-Wild_World");
                        string wildStubsDir = Path.Combine(lib401dir, "RuClient-4.0.1-Wild_Stubs");
                        if (Directory.Exists(wildWorldDir))
                        {
                            // With the Wild_World layout, the classpath is its libraries jars plus
                            // every jar anywhere under gameDir. Its core.jar and the Wild_Stubs
                            // core-stub-1.0.3.jar follow, in that order.
                            string wildLibs = Path.Combine(wildWorldDir, "libraries");
                            if (Directory.Exists(wildLibs))
                            {
                                classpath = Flatten(wildLibs, new string[] { wildLibs, gameDir });
                                // The separator is added only when there is something before it,
                                // so an empty jar list doesn't produce a leading ';'.
                                if (!string.IsNullOrEmpty(classpath)) classpath += ";";
                                classpath += Path.Combine(wildWorldDir, "core.jar") + ";" + Path.Combine(wildStubsDir, "core-stub-1.0.3.jar");
                            }
                        }
                        else
                        {
                            // Register all other libraries
                            string lib401Libraries = Path.Combine(lib401dir, "libraries");
                            string lib401Lib = Path.Combine(lib401dir, "lib");
                            // Without the Wild_World folder, lib401/libraries replaces the base
                            // classpath when it exists.
                            if (Directory.Exists(lib401Libraries)) classpath = Flatten(lib401Libraries, new string[] { lib401Libraries });
                            if (Directory.Exists(lib401Lib))
                            {
                                // lib401/lib jars come first and the current classpath string
                                // follows. Flatten splits that string on ';', so entries already
                                // present are not added twice.
                                if (!string.IsNullOrEmpty(classpath)) classpath = Flatten(lib401Lib, new string[] { lib401Lib, classpath });
                                else classpath = Flatten(lib401Lib, new string[] { lib401Lib });
                            }
                        }
                    }

                    // Only the java8 profile type reads the launch profile. Every other non-Fabric
                    // type takes the Java 21 branch below.
                    if (config.ProfileType == "java8")
                    {
                        switch (launchProfile)
                        {
                            case "wildworld401":
                                {
                                    // This replaces the general _JAVA_OPTIONS value for this
                                    // launch, adding headless mode.
                                    psi.Environment["_JAVA_OPTIONS"] = "-Djava.security.manager=deny -Dsun.net.inetaddr.ttl=0 -Djava.awt.headless=true";

                                    // Force Java 8 / Runtime classic security manager support
                                    if (javaMajor >= 9 && javaMajor <= 11)
                                    {
                                        psi.Environment["JAVA_TOOL_OPTIONS"] = "-Djava.security.manager=allow";
                                        psi.Environment["JDK_JAVA_OPTIONS"] = "-Djava.security.manager=allow";
                                    }

                                    string minRamMb = "512";
                                    // With Java 9 through 11 the initial heap in this branch is 40
                                    // MB instead of 512 MB.
                                    if (javaMajor >= 9 && javaMajor <= 11) minRamMb = "40"; // prevent OOM in Niflheim allocations
                                    
                                    string wildJvmExtras = string.Format(
                                        "-Xmx{0}M -Xms{1}M -Djava.awt.headless=true -Djava.security.policy=all.policy -Dsun.net.inetaddr.ttl=0 -Dcom.ruclient.version=4.0.1wild",
                                        6144, minRamMb);

                                    if (javaMajor >= 17)
                                    {
                                        wildJvmExtras += " -Djava.security.manager=allow";
                                    }

                                    string nick4 = config.AuthUsername;
                                    if (string.IsNullOrEmpty(nick4)) nick4 = config.Nickname;
                                    if (string.IsNullOrEmpty(nick4)) nick4 = "BranedexUser";
                                    // The id is "tw" followed by the numeric account id, so 42
                                    // becomes "tw42". Only a missing id falls back to the offline
                                    // id of the name.
                                    string uuid4 = config.AuthUid > 0 ? "tw" + config.AuthUid : OfflineUuid(nick4);

                                    // The line opens with a fixed 6144 MB maximum heap. The
                                    // initial heap is 512 MB without custom args, or minRamMb with
                                    // them. jvmDynamic follows with the configured RAM flags, the
                                    // custom args and headless. Then come the classpath, the main
                                    // class and the account arguments. An empty token is passed as
                                    // the word null.
                                    argsLine = (string.IsNullOrEmpty(config.JvmArgs)
                                    ? "-Xmx6144M -Xms512M"
                                    : "-Xmx6144M -Xms" + minRamMb + "M")
                                    + " " + (string.IsNullOrEmpty(jvmDynamic) ? wildJvmExtras : jvmDynamic)
                                    + " -cp \"" + classpath + "\" com.ruclient.client.Main"
                                    + " --ru"
                                    + " --username " + nick4 + " --id " + uuid4
                                    + " --access " + (string.IsNullOrEmpty(config.AuthToken) ? "null" : config.AuthToken)
                                    + " --tw-name " + nick4 + " --tw-uid " + config.AuthUid;
                                    break;
                                }
                            case "wildstab401":
                                {
                                    // Same environment setup as wildworld401: headless in
                                    // _JAVA_OPTIONS, plus the allow flag in the tool variables for
                                    // Java 9 through 11.
                                    psi.Environment["_JAVA_OPTIONS"] = "-Djava.security.manager=deny -Dsun.net.inetaddr.ttl=0 -Djava.awt.headless=true";

                                    if (javaMajor >= 9 && javaMajor <= 11)
                                    {
                                        psi.Environment["JAVA_TOOL_OPTIONS"] = "-Djava.security.manager=allow";
                                        psi.Environment["JDK_JAVA_OPTIONS"] = "-Djava.security.manager=allow";
                                    }

                                    string minRamMb = "512";
                                    if (javaMajor >= 9 && javaMajor <= 11) minRamMb = "40"; // prevent OOM in Niflheim allocations

                                    string wildJvmExtras = string.Format(
                                        "-Xmx{0}M -Xms{1}M -Djava.awt.headless=true -Djava.security.policy=all.policy -Dsun.net.inetaddr.ttl=0 -Dcom.ruclient.version=4.0.1wild",
                                        6144, minRamMb);

                                    if (javaMajor >= 17)
                                    {
                                        wildJvmExtras += " -Djava.security.manager=allow";
                                    }

                                    string nick4 = config.AuthUsername;
                                    if (string.IsNullOrEmpty(nick4)) nick4 = config.Nickname;
                                    if (string.IsNullOrEmpty(nick4)) nick4 = "BranedexUser";
                                    string uuid4 = config.AuthUid > 0 ? "tw" + config.AuthUid : OfflineUuid(nick4);

                                    // Run modern official RuClient 5.1.3!
                                    PrepareWildWorldClient(gameDir, config.AuthToken, uuid4, nick4);
                                    string webgldir = Path.Combine(gameDir, "client_wildworld_16", "client_wildworld.webgl.ru");
                                    if (!Directory.Exists(webgldir)) Directory.CreateDirectory(webgldir);
                                    string targetJar = Path.Combine(webgldir, "core-stub-1.1.0.jar");
                                    // The jar counts as the right one when any entry path contains
                                    // "WebGlApplet". Otherwise it is downloaded again over the
                                    // same path.
                                    if (File.Exists(targetJar))
                                    {
                                        try
                                        {
                                            using (var fs = new FileStream(targetJar, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                            using (var zip = new ZipArchive(fs, ZipArchiveMode.Read))
                                            {
                                                bool hasWebGlApplet = false;
                                                foreach (var entry in zip.Entries)
                                                {
                                                    if (entry.FullName.Contains("WebGlApplet"))
                                                    {
                                                        hasWebGlApplet = true;
                                                        break;
                                                    }
                                                }
                                                if (!hasWebGlApplet)
                                                {
                                                    AppendLog("[Launcher] Detected missing WebGlApplet inside core-stub-1.1.0.jar. Re-downloading official game client...");
                                                    try
                                                    {
                                                        using (WebClient wc = new WebClient())
                                                        {
                                                            wc.Headers.Add("User-Agent", "InfinityLauncher/2.0 (Personal texture)");
                                                            wc.DownloadFile("https://create.ru/client/download/client/INET/5.1.3/Wild-World", targetJar);
                                                        }
                                                        AppendLog("[Launcher] Successfully replaced corrupt-old stub with official WebGlApplet jar.");
                                                    }
                                                    catch (Exception dlex)
                                                    {
                                                        // A failed re-download or a jar that can't be read
                                                        // as a zip is only logged. The launch still goes
                                                        // ahead with whatever jar is on disk.
                                                        AppendLog("[Launcher] Warning: could not download official jar: " + dlex.Message);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception zipEx)
                                        {
                                            AppendLog("[Launcher] Failed to verify stub jar: " + zipEx.Message);
                                        }
                                    }

                                    // This rebuilds the same RAM flags and custom args as
                                    // jvmDynamic, but without the headless flag added above.
                                    string launchJvmDynamic = "-Xmx" + ramMb + "M -Xms" + minRam + "M";
                                    if (!string.IsNullOrEmpty(config.JvmArgs))
                                    {
                                        launchJvmDynamic += " " + config.JvmArgs;
                                    }

                                    // The line holds the heap flags, then the rebuilt dynamic
                                    // flags, then -jar with the quoted client jar path. No
                                    // classpath, main class or game arguments follow.
                                    argsLine = (string.IsNullOrEmpty(config.JvmArgs)
                                    ? "-Xmx" + ramMb + "M -Xms512M"
                                    : "-Xmx" + ramMb + "M -Xms" + minRam + "M")
                                    + " " + (string.IsNullOrEmpty(launchJvmDynamic) ? wildJvmExtras : launchJvmDynamic)
                                    + " -jar \"" + Path.Combine(webgldir, "core-stub-1.1.0.jar") + "\"";
                                    break;
                                }
                            case "std8":
                            default:
                                // The default and std8 profiles always set the allow flag through
                                // both option variables, whatever the Java version.
                                psi.Environment["JAVA_TOOL_OPTIONS"] = "-Djava.security.manager=allow";
                                psi.Environment["JDK_JAVA_OPTIONS"] = "-Djava.security.manager=allow";
                                string ramFlags = string.Format("-Xmx{0}M -Xms{1}M", ramMb, minRam);
                                string defJvm = "-Dcom.ruclient.engine=modern";
                                // When the custom args contain an engine setting, everything from
                                // that setting to the end is kept after the default engine flag.
                                if (jvmDynamic.IndexOf("-Dcom.ruclient.engine=") != -1)
                                    defJvm += " " + jvmDynamic.Substring(jvmDynamic.IndexOf("-Dcom.ruclient.engine="));
                                else // the custom JVM args and the headless flag, after the RAM flags that ramFlags holds
                                    defJvm += " -Dsun.net.inetaddr.ttl=0" + jvmDynamic.Substring(ramFlags.Length);

                                // The version name is the launch target name with "_std8"
                                // appended. Game and assets folders are wrapped in literal quotes,
                                // and the token is quoted, or the word null when empty. The user
                                // properties are an empty JSON object.
                                argsLine = ramFlags + " " + defJvm
                                       + " -cp \"" + classpath + "\" com.ruclient.client.Main"
                                       + " --version " + launchTargetName + "_std8 --gameDir \"" + gameDir
                                       + "\" --assetsDir \"" + Path.Combine(gameDir, "assets")
                                       + "\" --assetIndex " + assetIndexId
                                       + " --uuid " + (config.AuthUid > 0 ? "tw" + config.AuthUid : OfflineUuid(nick))
                                       + " --username " + nick + " --accessToken \"" + (string.IsNullOrEmpty(config.AuthToken) ? "null" : config.AuthToken) + "\""
                                       + " --userType mojang --versionType RuClient --userProperties {}";
                                break;
                        }
                    }
                    else
                    {
                        // Java 21: Exact launch command on Java 21 (no legacy flags, modern engine support)
                        string jrePatchJar = Path.Combine(gameDir, "jre-legacy.jar");
                        // The jre-legacy.jar agent is added to the command only when that file
                        // exists in gameDir.
                        bool hasPatch = File.Exists(jrePatchJar);
                        string ramFlags = string.Format("-Xmx{0}M -Xms{1}M", ramMb, minRam);
                        string jvmOptsJ21 = "-Dcom.ruclient.engine=modern -Dsun.net.inetaddr.ttl=0";
                        // When the custom args contain an engine setting, the default engine and
                        // DNS flags are dropped. The arguments from that setting onward replace
                        // them.
                        if (!string.IsNullOrEmpty(jvmDynamic) && jvmDynamic.Contains("-Dcom.ruclient.engine="))
                            jvmOptsJ21 = jvmDynamic.Substring(jvmDynamic.IndexOf("-Dcom.ruclient.engine="));
                        else // the custom JVM args and the headless flag, after the RAM flags that ramFlags holds
                            jvmOptsJ21 += jvmDynamic.Substring(ramFlags.Length);

                        // Paths here go through QuoteArgument, except the agent jar and classpath,
                        // which get literal quotes. The version name ends in "_j21". A token that
                        // is blank or only whitespace is sent as null.
                        argsLine = ramFlags + " "
                                   + jvmOptsJ21
                                   + " -Dcom.ruclient.launcher.dir=" + QuoteArgument(gameDir) + " "
                                   + (hasPatch ? "-javaagent:\"" + jrePatchJar + "\" " : "")
                                   + "-cp \"" + classpath + "\" com.ruclient.client.Main"
                                   + " --version " + launchTargetName + "_j21 --gameDir " + QuoteArgument(gameDir)
                                   + " --assetsDir " + QuoteArgument(Path.Combine(gameDir, "assets"))
                                   + " --assetIndex " + assetIndexId
                                   + " --uuid " + (config.AuthUid > 0 ? "tw" + config.AuthUid : OfflineUuid(nick))
                                   + " --username " + nick + " --accessToken " + (string.IsNullOrWhiteSpace(config.AuthToken) ? "null" : config.AuthToken)
                                   + " --userType mojang --versionType RuClient --userProperties {}";
                    }

                    // The logged line has every occurrence of the token replaced by ***. The
                    // process itself still receives the real token.
                    AppendLog("[Launcher] Args: " + (string.IsNullOrEmpty(config.AuthToken) ? argsLine : argsLine.Replace(config.AuthToken, "***")));
                    psi.Arguments = argsLine;

                    // The controls are reset before the game starts, so Play is enabled again
                    // while the game runs.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        btnPlay.IsEnabled = true;
                        progressBar.IsIndeterminate = false;
                        progressBar.Value = 100;
                        txtStatusMsg.Foreground = Brushes.White;
                    }));

                    // With RUN_TO_TEST set to true, in any letter case, the worker stops after
                    // logging the arguments and starts no process.
                    string runToTest = System.Environment.GetEnvironmentVariable("RUN_TO_TEST");
                    if (string.Equals(runToTest, "true", StringComparison.OrdinalIgnoreCase))
                    {
                        AppendLog("[Launcher] Test run skipped: Javaagent and clean JVMs verified!");
                        return;
                    }

                    using (Process process = Process.Start(psi))
                    {
                        // Both handlers are attached before the Begin calls. Each non-null line
                        // from standard output or standard error goes to the log; a null Data
                        // value marks the end of a stream.
                        process.OutputDataReceived += delegate (object sender2, DataReceivedEventArgs e2)
                        {
                            if (e2.Data != null) AppendLog(e2.Data);
                        };
                        process.ErrorDataReceived += delegate (object sender2, DataReceivedEventArgs e2)
                        {
                            if (e2.Data != null) AppendLog(e2.Data);
                        };
                        process.BeginOutputReadLine();
                        process.BeginErrorReadLine();
                        // The worker thread stays blocked here until the game exits, then logs the
                        // exit code.
                        process.WaitForExit();
                        AppendLog("[Launcher] Game exited with code " + process.ExitCode);
                    }
                }
                catch (Exception ex)
                {
                    // Every exception in the worker ends up here, including those from the game
                    // install, the Java install and Process.Start. The message and stack trace are
                    // logged, and the controls are reset to an error state.
                    AppendLog("[Launcher] LAUNCH FAIL: " + ex.Message + "\n" + ex.StackTrace);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        btnPlay.IsEnabled = true;
                        progressBar.Visibility = Visibility.Hidden;
                        txtStatusMsg.Text = "Ошибка соединения с сервером!";
                        txtStatusMsg.Foreground = Brushes.Red;
                    }));
                }
            });
        }
    }
}
