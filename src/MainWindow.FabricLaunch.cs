/*
 * Builds a per-version game folder under a writable base directory and fills it with libraries,
 * the client jar, mods and a protection bundle. After a license check it starts Java with the
 * Fabric loader and sends the game's output to the window log. FabricLaunch.Run does this in one
 * pass and changes controls only through window.Dispatcher.Invoke, so it can run off the UI
 * thread. The window helpers below it fetch the protection bundle and keep mods present, and
 * QuoteArgument escapes values placed on the Java command line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace LorneTia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Holds the window and player name that Run needs, so both fields must be set before Run
        /// is called.
        /// </summary>
        private sealed class FabricLaunch
        {
            /// <summary>
            /// Owning window: Run reads its config, writes to its log, updates its controls and
            /// calls its install and download helpers through it.
            /// </summary>
            public MainWindow window;
            /// <summary>
            /// Passed to the game as --username, and used as the site user when config.AuthUsername
            /// is empty.
            /// </summary>
            public string nick;

            /// <summary>
            /// The state argument is ignored. Any exception from the steps below reaches the final
            /// catch, which re-enables Play and shows the message in red. A failed license check
            /// returns early without starting the game.
            /// </summary>
            public void Run(object state)
            {
                try
                {
                    string baseDir = "C:\\LorneTia";
                    // Writing and deleting a probe file checks that the folder can be written, not
                    // just that it exists. If any step fails, the launcher falls back to
                    // LocalApplicationData\LorneTia.
                    try
                    {
                        if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);
                        string probeFile = Path.Combine(baseDir, ".access_test");
                        File.WriteAllText(probeFile, "ok");
                        File.Delete(probeFile);
                    }
                    catch (Exception accessError)
                    {
                        window.AppendLog("[Launcher] Доступ к C:\\LorneTia ограничен (" + accessError.Message + "). Используется AppData...");
                        baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTia");
                        if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);
                    }

                    // Game files and Java are ensured under baseDir before any per-version setup,
                    // and javaPath becomes the process executable.
                    window.EnsureGameInstalled(baseDir);
                    string javaPath = window.EnsureJavaInstalled(baseDir);

                    string targetVersion = "1.21.11";
                    // gameDir (baseDir\1.21.11) is the game's working directory and --gameDir, and
                    // it has its own mods folder.
                    string gameDir = Path.Combine(baseDir, targetVersion);
                    if (!Directory.Exists(gameDir)) Directory.CreateDirectory(gameDir);
                    string modsDir = Path.Combine(gameDir, "mods");
                    if (!Directory.Exists(modsDir)) Directory.CreateDirectory(modsDir);

                    // Old shared mods folder is no longer used.
                    try
                    {
                        // Errors are swallowed at both the file and the folder level, so a locked
                        // jar cannot stop the launch.
                        string legacyModsDir = Path.Combine(baseDir, "mods");
                        if (Directory.Exists(legacyModsDir))
                        {
                            foreach (string legacyJar in Directory.GetFiles(legacyModsDir, "*.jar"))
                            {
                                try { File.Delete(legacyJar); } catch { }
                            }
                            try { Directory.Delete(legacyModsDir, true); } catch { }
                        }
                    }
                    catch
                    {
                    }

                    // Carry over user settings from the shared folder.
                    try
                    {
                        // Each item is copied only when the version folder lacks it, so settings
                        // already there are never overwritten. The first failure silently skips
                        // the remaining copies.
                        CopyFileIfMissing(Path.Combine(baseDir, "servers.dat"), Path.Combine(gameDir, "servers.dat"));
                        CopyFileIfMissing(Path.Combine(baseDir, "options.txt"), Path.Combine(gameDir, "options.txt"));
                        CopyDirectoryIfMissing(Path.Combine(baseDir, "_IAS_ACCOUNTS_DO_NOT_SEND_TO_ANYONE"), Path.Combine(gameDir, "_IAS_ACCOUNTS_DO_NOT_SEND_TO_ANYONE"));
                        CopyDirectoryIfMissing(Path.Combine(baseDir, "resourcepacks"), Path.Combine(gameDir, "resourcepacks"));
                    }
                    catch
                    {
                    }

                    string gameLibraries = Path.Combine(gameDir, "libraries");
                    // A library folder with fewer than 15 jars counts as incomplete. For example,
                    // with 3 jars here and 40 in the shared folder, the shared folder is copied
                    // in.
                    if (!Directory.Exists(gameLibraries) || Directory.GetFiles(gameLibraries, "*.jar", SearchOption.AllDirectories).Length < 15)
                    {
                        string sharedLibraries = Path.Combine(baseDir, "libraries");
                        if (Directory.Exists(sharedLibraries) && Directory.GetFiles(sharedLibraries, "*.jar", SearchOption.AllDirectories).Length >= 15)
                        {
                            MainWindow.CopyDirectoryRecursive(sharedLibraries, gameLibraries);
                        }
                    }

                    string gameClientJar = Path.Combine(gameDir, "versions", targetVersion, targetVersion + ".jar");
                    // A client jar under 1000 bytes is treated as broken and replaced by the
                    // shared copy, if that copy exists.
                    if (!File.Exists(gameClientJar) || new FileInfo(gameClientJar).Length < 1000L)
                    {
                        string sharedClientJar = Path.Combine(baseDir, "versions", targetVersion, targetVersion + ".jar");
                        if (File.Exists(sharedClientJar))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(gameClientJar));
                            File.Copy(sharedClientJar, gameClientJar, true);
                        }
                    }

                    // Removes mod builds named for 1.21.4 so they are not loaded next to the
                    // 1.21.11 ones.
                    TryDeleteFile(Path.Combine(modsDir, "cytelor-1.0.0.jar"));
                    TryDeleteFile(Path.Combine(modsDir, "fabric-api-0.119.4-1.21.4.jar"));
                    TryDeleteFile(Path.Combine(modsDir, "IAS-9.0.8-1.21.4-fabric.jar"));

                    // Runs before the client mod is synced. The bundle is fetched only when its
                    // release.json is missing.
                    window.EnsureProtectionBundle(gameDir);

                    string[] obsoleteClientJars =
                    {
                        "client-protected.jar",
                        "LorneTia-38.1.5-recovered.jar",
                        "InfinityRework-38.1.5-recovered.jar",
                        "LorneTia-1.0.0.jar",
                        "LorneTia.jar"
                    };
                    // Each name is deleted if present, and missing or locked files are ignored.
                    foreach (string obsoleteJar in obsoleteClientJars)
                    {
                        TryDeleteFile(Path.Combine(modsDir, obsoleteJar));
                    }

                    string clientModName = "LorneTia-1.0.0-taksaobf.jar";
                    string clientModPath = Path.Combine(modsDir, clientModName);
                    string localClientBuild = "C:\\Users\\user\\Documents\\taksaobg\\LorneTia-1.0.0-taksaobf.jar";
                    // A local build takes priority and is recopied only when its size differs. A
                    // file of equal length but different content is therefore kept. Without the
                    // local build, the web manifest decides.
                    if (File.Exists(localClientBuild))
                    {
                        if (!File.Exists(clientModPath) || new FileInfo(localClientBuild).Length != new FileInfo(clientModPath).Length)
                        {
                            File.Copy(localClientBuild, clientModPath, true);
                            window.AppendLog("[Launcher] Синхронизирован мод 1.21.11: " + clientModName);
                        }
                    }
                    else
                    {
                        window.EnsureModUpdatedFromWeb(modsDir, clientModName, "mod_chunks");
                    }

                    // EnsureModFile returns as soon as the jar exists, so these two mods are never
                    // checked for updates.
                    window.EnsureModFile(modsDir, "fabric-api-0.141.6-1.21.11.jar", "mods/fabric-api-0.141.6-1.21.11.jar", "C:\\Users\\user\\Downloads\\fabric-api-0.141.6-1.21.11.jar", "C:\\Users\\user\\Documents\\InfinityLaunchef\\client\\fabric-api-0.141.6-1.21.11.jar");
                    window.EnsureModFile(modsDir, "IAS-9.0.8-1.21.11-fabric.jar", "mods/IAS-9.0.8-1.21.11-fabric.jar", "C:\\Users\\user\\Downloads\\IAS-9.0.8-1.21.11-fabric.jar", "C:\\Users\\user\\Documents\\InfinityLaunchef\\client\\IAS-9.0.8-1.21.11-fabric.jar");

                    // Collect native libraries into a single folder.
                    string nativesDir = Path.Combine(baseDir, "bin", "natives");
                    // nativesDir sits inside binDir, so the recursive search also finds DLLs
                    // already in natives. Their targets exist, so they are skipped. When names
                    // collide, the first DLL found is kept.
                    if (!Directory.Exists(nativesDir)) Directory.CreateDirectory(nativesDir);
                    string binDir = Path.Combine(baseDir, "bin");
                    if (Directory.Exists(binDir))
                    {
                        foreach (string nativeDll in Directory.GetFiles(binDir, "*.dll", SearchOption.AllDirectories))
                        {
                            string nativeTarget = Path.Combine(nativesDir, Path.GetFileName(nativeDll));
                            if (!File.Exists(nativeTarget))
                            {
                                try { File.Copy(nativeDll, nativeTarget, true); } catch { }
                            }
                        }
                    }

                    // The default is "29". The index switches to "17" only when 29.json is missing
                    // and 17.json exists. The check on the next-but-one line always passes because
                    // the folder was just created.
                    string assetIndex = "29";
                    string indexesDir = Path.Combine(baseDir, "assets", "indexes");
                    if (!Directory.Exists(indexesDir)) Directory.CreateDirectory(indexesDir);
                    if (Directory.Exists(indexesDir))
                    {
                        if (File.Exists(Path.Combine(indexesDir, "29.json"))) assetIndex = "29";
                        else if (File.Exists(Path.Combine(indexesDir, "17.json"))) assetIndex = "17";
                    }

                    var classpath = new List<string>();
                    string libraryDir = Path.Combine(gameDir, "libraries");
                    // Switches to the shared libraries only when the game folder has zero jars,
                    // unlike the 15-jar threshold used above.
                    if (!Directory.Exists(libraryDir) || Directory.GetFiles(libraryDir, "*.jar", SearchOption.AllDirectories).Length == 0)
                    {
                        libraryDir = Path.Combine(baseDir, "libraries");
                    }
                    if (Directory.Exists(libraryDir))
                    {
                        foreach (string libraryJar in Directory.GetFiles(libraryDir, "*.jar", SearchOption.AllDirectories))
                        {
                            // Skips intermediary jars whose path lacks the target version, and
                            // every fabric-loader jar except 0.20.1, so only one loader is on the
                            // classpath. For example, fabric-loader-0.16.0.jar is skipped.
                            if (libraryJar.IndexOf("intermediary", StringComparison.OrdinalIgnoreCase) != -1 && libraryJar.IndexOf(targetVersion, StringComparison.OrdinalIgnoreCase) == -1)
                                continue;
                            string libraryName = Path.GetFileName(libraryJar);
                            if (libraryName.StartsWith("fabric-loader-", StringComparison.OrdinalIgnoreCase) && !libraryName.Equals("fabric-loader-0.20.1.jar", StringComparison.OrdinalIgnoreCase))
                                continue;
                            classpath.Add(libraryJar);
                        }
                    }

                    // The game folder's jar is preferred, and the shared one is used only when it
                    // is missing. No size check is made here.
                    string minecraftJar = Path.Combine(gameDir, "versions", targetVersion, targetVersion + ".jar");
                    if (!File.Exists(minecraftJar))
                    {
                        minecraftJar = Path.Combine(baseDir, "versions", targetVersion, targetVersion + ".jar");
                    }
                    if (File.Exists(minecraftJar)) classpath.Add(minecraftJar);

                    // Thrown into the outer catch, which shows the message in the status line.
                    if (classpath.Count == 0)
                    {
                        throw new Exception("Не найдены библиотеки Fabric/Minecraft в " + baseDir);
                    }

                    // The key is resolved from baseDir and the auth username and only logged in
                    // masked form. On failure, OnLicenseInvalid runs on the UI thread and the game
                    // is not started.
                    string licenseKey = BranedexLicense.ResolveLicenseKey(baseDir, window.config.AuthUsername);
                    window.AppendLog("[License] Checking HWID for key: " + MaskLicenseKey(licenseKey));
                    if (!BranedexLicense.VerifyLicense(licenseKey))
                    {
                        window.AppendLog("[License] Verification FAILED for key: " + MaskLicenseKey(licenseKey));
                        window.Dispatcher.Invoke(new Action(OnLicenseInvalid));
                        return;
                    }
                    window.AppendLog("[License] Verification OK for key: " + MaskLicenseKey(licenseKey));

                    // Windows classpath separator. The joined string is wrapped in quotes in the
                    // arguments below.
                    string classpathArg = string.Join(";", classpath.ToArray());
                    // A new value is created for each launch: 32 hex digits without hyphens ("N"
                    // format), passed as --uuid.
                    string sessionUuid = Guid.NewGuid().ToString("N");

                    window.Dispatcher.Invoke(new Action(() =>
                    {
                        window.progressBar.IsIndeterminate = true;
                        window.txtStatusMsg.Text = "Запуск процесса Minecraft Fabric " + targetVersion + "...";
                    }));

                    string assetsDir = Path.Combine(baseDir, "assets");
                    string fallbackAssetsDir = "C:\\Users\\user\\Documents\\InfinityLaunchef\\game\\assets";
                    // Uses the fallback assets when the objects folder is missing or has fewer
                    // than 10 subfolders, and only if the fallback has an objects folder.
                    if ((!Directory.Exists(Path.Combine(assetsDir, "objects")) || Directory.GetDirectories(Path.Combine(assetsDir, "objects")).Length < 10) && Directory.Exists(Path.Combine(fallbackAssetsDir, "objects")))
                    {
                        assetsDir = fallbackAssetsDir;
                    }

                    // -Xmx is RamMb, and -Xms is 256 up to 3072 MB or 512 above that. For example,
                    // 4096 gives -Xmx4096M -Xms512M.
                    int initialHeapMb = window.config.RamMb <= 3072 ? 256 : 512;
                    string jvmOptions = "-XX:+UnlockExperimentalVMOptions -XX:+UseG1GC -XX:G1NewSizePercent=20 -XX:G1ReservePercent=20 -XX:MaxGCPauseMillis=50 -XX:+UseStringDeduplication -XX:+PerfDisableSharedMem -XX:MaxDirectMemorySize=1024M -Xss1M -Dorg.lwjgl.system.allocator=system -Dsun.java2d.d3d=false -Dsun.java2d.opengl=false -Dsun.java2d.noddraw=true";
                    // Defaults are "player" for the role, 1 for a uid of zero or below, and nick
                    // for the user. The role and user strings go through QuoteArgument, while the
                    // integer uid is wrapped in literal quotes.
                    string role = string.IsNullOrEmpty(window.config.AuthRole) ? "player" : window.config.AuthRole;
                    int uid = window.config.AuthUid > 0 ? window.config.AuthUid : 1;
                    string siteUser = string.IsNullOrEmpty(window.config.AuthUsername) ? nick : window.config.AuthUsername;
                    string identityOptions = string.Format("-Dinfinityrework.role={0} -Dinfinityrework.uid=\"{1}\" -Dinfinityrework.user={2} -Dsite.user={2} -Dsite.role={0}", QuoteArgument(role), uid, QuoteArgument(siteUser));

                    var startInfo = new ProcessStartInfo();
                    startInfo.FileName = javaPath;
                    // Placeholder {11} is the version, and the nick is escaped with QuoteArgument.
                    // --accessToken 0 and --userType msa are fixed values.
                    startInfo.Arguments = string.Format(
                        "-Xmx{0}M -Xms{1}M {2} {3} \"-Djava.library.path={4}\" -Duser.language=ru -Duser.country=RU -cp \"{5}\" net.fabricmc.loader.impl.launch.knot.KnotClient --username {6} --version {11} --gameDir \"{7}\" --assetsDir \"{8}\" --assetIndex {9} --uuid {10} --accessToken 0 --userType msa",
                        window.config.RamMb,
                        initialHeapMb,
                        jvmOptions,
                        identityOptions,
                        nativesDir,
                        classpathArg,
                        QuoteArgument(nick),
                        gameDir,
                        assetsDir,
                        assetIndex,
                        sessionUuid,
                        targetVersion);
                    startInfo.WorkingDirectory = gameDir;
                    // EnvironmentVariables starts as a copy of the launcher's environment, so this
                    // variable is removed to keep it from being inherited by the game.
                    startInfo.EnvironmentVariables.Remove("BRANEDEX_CLASS_KEY");

                    // The pid and Unix seconds are mixed with fixed constants using unchecked
                    // ulong arithmetic that wraps on overflow. All three values are passed as
                    // environment variables, the token as 16 lowercase hex digits.
                    ulong launcherPid = (ulong)Process.GetCurrentProcess().Id;
                    ulong launchTimestamp = (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    ulong mixed = (launcherPid ^ 8812297366443002065UL) + launchTimestamp * 11400714819323198485UL;
                    // Rotates left by 13 bits: the bits shifted out at the top (13 + 51 = 64)
                    // reappear at the bottom.
                    ulong rotated = mixed << 13 | mixed >> 51;
                    ulong launchToken = rotated ^ 5560285210878045015UL;
                    startInfo.EnvironmentVariables["PELRITRA_PID"] = launcherPid.ToString();
                    startInfo.EnvironmentVariables["PELRITRA_TS"] = launchTimestamp.ToString();
                    startInfo.EnvironmentVariables["PELRITRA_TOKEN"] = launchToken.ToString("x16");

                    // UseShellExecute must be false for output redirection and
                    // EnvironmentVariables to take effect.
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    startInfo.CreateNoWindow = true;

                    window.AppendLog("[Launcher] Запуск игры: " + javaPath + " (Игрок: " + nick + ", RAM: " + window.config.RamMb + " MB, Dir: " + gameDir + ")");

                    // Handlers are attached before BeginOutputReadLine and BeginErrorReadLine
                    // start asynchronous reading, so no early lines are lost.
                    window.gameProcess = Process.Start(startInfo);
                    window.gameProcess.OutputDataReceived += OnGameOutput;
                    window.gameProcess.ErrorDataReceived += OnGameError;
                    window.gameProcess.BeginOutputReadLine();
                    window.gameProcess.BeginErrorReadLine();

                    // The started state is shown on the UI thread. WaitForExit then blocks this
                    // worker until the game ends, and only then is the exit status shown.
                    window.Dispatcher.Invoke(new Action(OnGameStarted));
                    window.gameProcess.WaitForExit();
                    window.Dispatcher.Invoke(new Action(OnGameExited));
                }
                catch (Exception ex)
                {
                    // Shared failure path for every step above, including a missing classpath and
                    // a failed process start.
                    window.Dispatcher.Invoke(new Action(() =>
                    {
                        window.btnPlay.IsEnabled = true;
                        window.progressBar.Visibility = Visibility.Collapsed;
                        window.txtStatusMsg.Text = "Ошибка: " + ex.Message;
                        window.txtStatusMsg.Foreground = new SolidColorBrush(Color.FromRgb(240, 80, 80));
                        window.AppendLog("[CRITICAL] " + ex.ToString());
                    }));
                }
            }

            /// <summary>
            /// Runs on the UI thread. It restores the Play button and shows a modal error box with
            /// the Hand icon.
            /// </summary>
            private void OnLicenseInvalid()
            {
                window.progressBar.Visibility = Visibility.Collapsed;
                window.btnPlay.IsEnabled = true;
                window.txtStatusMsg.Text = "Лицензия недействительна";
                MessageBox.Show("Лицензия недействительна", "Ошибка лицензии", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

            /// <summary>
            /// Called on reader threads for each line. A null Data marks the end of the stream and
            /// is skipped along with empty lines.
            /// </summary>
            private void OnGameOutput(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.Data)) window.AppendLog(e.Data);
            }

            private void OnGameError(object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.Data)) window.AppendLog("[STDERR] " + e.Data);
            }

            /// <summary>
            /// Play is re-enabled while the game is still running, and the view switches to the
            /// console tab that shows the relayed output.
            /// </summary>
            private void OnGameStarted()
            {
                window.progressBar.Visibility = Visibility.Collapsed;
                window.btnPlay.IsEnabled = true;
                window.txtStatusMsg.Text = "✓ Minecraft запущен! (PID: " + window.gameProcess.Id + "). Приятной игры!";
                window.txtStatusMsg.Foreground = Brushes.White;
                window.SwitchTab("console");
            }

            private void OnGameExited()
            {
                window.txtStatusMsg.Text = "Minecraft завершён. Готов к новому запуску.";
                window.txtStatusMsg.Foreground = new SolidColorBrush(Color.FromRgb(160, 170, 190));
            }

            /// <summary>
            /// Missing files and delete errors are both ignored, so callers can pass any name.
            /// </summary>
            private static void TryDeleteFile(string path)
            {
                if (!File.Exists(path)) return;
                try { File.Delete(path); } catch { }
            }

            /// <summary>
            /// Copies only when the source exists and the target does not, so an existing target is
            /// never replaced.
            /// </summary>
            private static void CopyFileIfMissing(string source, string target)
            {
                if (File.Exists(source) && !File.Exists(target)) File.Copy(source, target, true);
            }

            /// <summary>
            /// Works at the folder level: if the target folder exists at all, nothing is merged
            /// into it.
            /// </summary>
            private static void CopyDirectoryIfMissing(string source, string target)
            {
                if (Directory.Exists(source) && !Directory.Exists(target)) MainWindow.CopyDirectoryRecursive(source, target);
            }

            /// <summary>
            /// Keeps the first four characters, so "ABCD1234" becomes "ABCD****". Keys of four
            /// characters or fewer become "****", and null or empty becomes "(none)".
            /// </summary>
            private static string MaskLicenseKey(string key)
            {
                if (string.IsNullOrEmpty(key)) return "(none)";
                return key.Length <= 4 ? "****" : key.Substring(0, 4) + "****";
            }
        }

        /// <summary>
        /// Quotes a value using Windows command-line parsing rules, where backslashes are literal
        /// unless a quote follows them. Pending backslashes are counted. Before a quote they are
        /// doubled and one more escapes the quote, and at the end they are doubled because the
        /// closing quote follows. For example, a\"b becomes "a\\\"b" and C:\dir\ becomes
        /// "C:\dir\\". Null gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null) value = string.Empty;
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append('"');
                }
                else
                {
                    quoted.Append('\\', backslashes);
                    quoted.Append(c);
                }
                backslashes = 0;
            }
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Fetches the protection bundle into gameDir/branedex-protection when its release.json
        /// is missing.
        /// </summary>
        private void EnsureProtectionBundle(string gameDir)
        {
            // The presence of release.json is the only check made, so an existing bundle is never
            // refreshed here.
            string protectedDir = Path.Combine(gameDir, "branedex-protection");
            if (File.Exists(Path.Combine(protectedDir, "release.json"))) return;
            EnsureFolderOrFileChunks(Path.Combine(gameDir, "branedex-protection.zip"), "protection_chunks", true, protectedDir);
        }

        /// <summary>
        /// Fetches the mod when it is missing, and again when the chunk folder's manifest gives
        /// another totalSize than the local file's length.
        /// </summary>
        private void EnsureModUpdatedFromWeb(string modsDir, string modName, string chunkFolder)
        {
            // If the manifest cannot be fetched, the existing mod is kept. ExtractJsonInt falls
            // back to -1, which never equals a file length, so a manifest without totalSize
            // triggers a refetch. The old file is deleted before the fetch.
            string modPath = Path.Combine(modsDir, modName);
            if (File.Exists(modPath))
            {
                try
                {
                    string manifestJson;
                    using (System.Net.WebClient wc = new System.Net.WebClient())
                        manifestJson = wc.DownloadString("https://downloads.launcher.example/downloads/" + chunkFolder + "/manifest.json");
                    if (Config.ExtractJsonInt(manifestJson, "totalSize", -1) == new FileInfo(modPath).Length) return;
                }
                catch (Exception ex)
                {
                    AppendLog("[Launcher] Не удалось проверить обновление " + modName + ": " + ex.Message);
                    return;
                }
                AppendLog("[Launcher] Обновление мода " + modName + "...");
                File.Delete(modPath);
            }
            EnsureFolderOrFileChunks(modPath, chunkFolder, false);
        }

        /// <summary>
        /// Copies a missing mod from the first local path that exists, else downloads it from the
        /// download host plus webPath.
        /// </summary>
        private void EnsureModFile(string modsDir, string fileName, string webPath, string localPath1, string localPath2)
        {
            // A present file is kept as it is, with no version check. The download goes to a
            // .download file that is moved into place, so a failed download never leaves a partial
            // jar under the real name. Errors are logged, not rethrown, so Run continues.
            string modPath = Path.Combine(modsDir, fileName);
            if (File.Exists(modPath)) return;
            foreach (string localPath in new[] { localPath1, localPath2 })
            {
                if (File.Exists(localPath))
                {
                    File.Copy(localPath, modPath, true);
                    AppendLog("[Launcher] Скопирован мод: " + fileName);
                    return;
                }
            }
            try
            {
                AppendLog("[Launcher] Загрузка мода " + fileName + "...");
                using (System.Net.WebClient wc = new System.Net.WebClient())
                    wc.DownloadFile("https://downloads.launcher.example/downloads/" + webPath, modPath + ".download");
                File.Move(modPath + ".download", modPath);
            }
            catch (Exception ex)
            {
                AppendLog("[Launcher] Ошибка загрузки мода " + fileName + ": " + ex.Message);
            }
        }
    }
}
