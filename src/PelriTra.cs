/*
 * Handles the launcher's settings and its login, and starts the WPF app. Config keeps settings in
 * a hand-written JSON file under the roaming application-data folder. Save writes that file and
 * Load reads it back using Escape and the two Extract helpers. AuthService.Login posts credentials
 * over HTTPS and reads its reply with the same helpers, returning an AuthResponse instead of
 * throwing. App.Main builds the main window, can schedule a test launch from a command-line flag,
 * and appends any startup exception to a log file in the same folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace LorneTia
{
    /// <summary>
    /// Settings live in public fields whose initial values match the defaults Load passes to the
    /// extract helpers, so a missing file and a missing key give the same values.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Creates the folder as a side effect on every call, so Save can write the file without
        /// checking that its directory exists.
        /// </summary>
        public static string GetConfigPath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = System.IO.Path.Combine(appData, ".lornetia");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "launcher_config.json");
        }

        /// <summary>
        /// A missing file, unreadable text or any exception yields a fresh Config with default
        /// values rather than an error.
        /// </summary>
        public static Config Load()
        {
            try
            {
                string path = GetConfigPath();
                if (File.Exists(path))
                {
                    string json = File.ReadAllText(path);
                    Config cfg = new Config();
                    cfg.Nickname = ExtractJsonString(json, "Nickname", "Player");
                    cfg.Version = ExtractJsonString(json, "Version", "1.21.11 (LorneTia Fabric)");
                    cfg.RamMb = ExtractJsonInt(json, "RamMb", 4096);
                    cfg.GameDir = ExtractJsonString(json, "GameDir", @"C:\LorneTia");
                    cfg.CustomJavaPath = ExtractJsonString(json, "CustomJavaPath", "");
                    cfg.JvmArgs = ExtractJsonString(json, "JvmArgs", "-XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=200");
                    cfg.AuthToken = ExtractJsonString(json, "AuthToken", "");
                    cfg.GuardToken = ExtractJsonString(json, "GuardToken", "");
                    cfg.AuthUsername = ExtractJsonString(json, "AuthUsername", "");
                    cfg.AuthRole = ExtractJsonString(json, "AuthRole", "player");
                    cfg.AuthUid = ExtractJsonInt(json, "AuthUid", 0);
                    cfg.AuthSub = ExtractJsonString(json, "AuthSub", "");
                    cfg.AuthExpiresAt = ExtractJsonString(json, "AuthExpiresAt", "");
                    cfg.ProfileType = ExtractJsonString(json, "ProfileType", "fabric");
                    cfg.GithubMirrorPrefix = ExtractJsonString(json, "GithubMirrorPrefix", "");
                    cfg.CustomMirrorURL = ExtractJsonString(json, "CustomMirrorURL", "");

                    // IsLoggedIn is never written by Save; it is rebuilt here on every load from
                    // the token, the username and a positive uid.
                    cfg.IsLoggedIn = !string.IsNullOrEmpty(cfg.AuthToken) &&
                                     !string.IsNullOrEmpty(cfg.AuthUsername) &&
                                     cfg.AuthUid > 0;

                    // Any stored game folder whose path contains "AppData" is replaced with the
                    // fixed default, as is an empty one.
                    if (string.IsNullOrEmpty(cfg.GameDir) || cfg.GameDir.Contains("AppData"))
                    {
                        cfg.GameDir = @"C:\LorneTia";
                    }
                    // A logged-in account overrides whatever nickname was stored, so the account
                    // name is the one shown and used.
                    if (cfg.IsLoggedIn && !string.IsNullOrEmpty(cfg.AuthUsername))
                    {
                        cfg.Nickname = cfg.AuthUsername;
                    }

                    // Автоматически обновляем версию при запуске
                    cfg.Version = "1.21.11 (LorneTia Fabric)";

                    return cfg;
                }
            }
            catch { }
            return new Config();
        }

        /// <summary>
        /// Keys are written in a fixed order with no comma after the last one, and IsLoggedIn is
        /// left out. Write errors are swallowed, so the caller cannot tell whether the file was
        /// saved.
        /// </summary>
        public void Save()
        {
            try
            {
                string path = GetConfigPath();
                // Each key is followed directly by a colon because both Extract helpers search for
                // the exact text quote, key, quote, colon.
                string json = "{" + "\n" +
                    "  \"Nickname\": \"" + Escape(Nickname) + "\"," + "\n" +
                    "  \"Version\": \"" + Escape(Version) + "\"," + "\n" +
                    "  \"RamMb\": " + RamMb + "," + "\n" +
                    "  \"GameDir\": \"" + Escape(GameDir) + "\"," + "\n" +
                    "  \"CustomJavaPath\": \"" + Escape(CustomJavaPath) + "\"," + "\n" +
                    "  \"JvmArgs\": \"" + Escape(JvmArgs) + "\"," + "\n" +
                    "  \"GuardToken\": \"" + Escape(GuardToken) + "\"," + "\n" +
                    "  \"AuthToken\": \"" + Escape(AuthToken) + "\"," + "\n" +
                    "  \"AuthUsername\": \"" + Escape(AuthUsername) + "\"," + "\n" +
                    "  \"AuthRole\": \"" + Escape(AuthRole) + "\"," + "\n" +
                    "  \"AuthUid\": " + AuthUid + "," + "\n" +
                    "  \"AuthExpiresAt\": \"" + Escape(AuthExpiresAt) + "\"," + "\n" +
                    "  \"ProfileType\": \"" + Escape(ProfileType) + "\"," + "\n" +
                    "  \"GithubMirrorPrefix\": \"" + Escape(GithubMirrorPrefix) + "\"," + "\n" +
                    "  \"CustomMirrorURL\": \"" + Escape(CustomMirrorURL) + "\"," + "\n" +
                    "  \"AuthSub\": \"" + Escape(AuthSub) + "\"" + "\n" +
                    "}";
                File.WriteAllText(path, json);
            }
            catch { }
        }

        /// <summary>
        /// Only backslashes and double quotes are escaped; for example C:\LorneTia is stored as
        /// C:\\LorneTia. Backslashes are doubled first so the backslashes added for quotes are not
        /// doubled again. Null becomes an empty string.
        /// </summary>
        public static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// This is a substring search, not a JSON parser: it uses the first occurrence of the key
        /// anywhere in the text and ignores nesting. Any exception returns defVal.
        /// </summary>
        public static string ExtractJsonString(string json, string key, string defVal)
        {
            try
            {
                string keyPattern = "\"" + key + "\":";
                int keyIndex = json.IndexOf(keyPattern);
                if (keyIndex == -1) return defVal;
                // Whitespace after the colon is skipped implicitly because the search goes to the
                // next quote.
                int startQuote = json.IndexOf("\"", keyIndex + keyPattern.Length);
                if (startQuote == -1) return defVal;
                // A quote that Escape preceded with a backslash belongs to the value.
                int endQuote = startQuote + 1;
                while (endQuote < json.Length && json[endQuote] != '"') endQuote += json[endQuote] == '\\' ? 2 : 1;
                // An unterminated value, for example a truncated file, gives the default instead
                // of a partial string.
                if (endQuote >= json.Length) return defVal;
                // The value runs from the first quote after the key to the next unescaped quote.
                // The two replacements undo exactly what Escape adds.
                return json.Substring(startQuote + 1, endQuote - startQuote - 1).Replace("\\\\", "\\").Replace("\\\"", "\"");
            }
            catch { return defVal; }
        }

        /// <summary>
        /// Like ExtractJsonString, this matches the first quote, key, quote, colon in the text and
        /// returns defVal on any failure.
        /// </summary>
        public static int ExtractJsonInt(string json, string key, int defVal)
        {
            try
            {
                string keyPattern = "\"" + key + "\":";
                int keyIndex = json.IndexOf(keyPattern);
                if (keyIndex == -1) return defVal;
                int start = keyIndex + keyPattern.Length;
                // The number ends at the next comma, line break or closing brace. For "
                // \"RamMb\": 4096,\n" the slice is " 4096", which trims and parses to 4096.
                int end = json.IndexOfAny(new char[] { ',', '\n', '}', '\r' }, start);
                if (end == -1) end = json.Length;
                string numStr = json.Substring(start, end - start).Trim();
                int result;
                // A quoted or non-numeric value fails TryParse and falls through to defVal.
                if (int.TryParse(numStr, out result)) return result;
            }
            catch { }
            return defVal;
        }

        public string Nickname = "Player";
        public string Version = "1.21.11 (LorneTia Fabric)";
        public int RamMb = 4096;
        public string GameDir = @"C:\LorneTia";
        public string CustomJavaPath = "";
        public string JvmArgs = "-XX:+UseG1GC -XX:+ParallelRefProcEnabled -XX:MaxGCPauseMillis=200";

        public string AuthToken = "";
        public string GuardToken = "";
        public string AuthUsername = "";
        public string AuthRole = "player";
        public int AuthUid = 0;
        public string AuthSub = "";
        public string AuthExpiresAt = "";
        public bool IsLoggedIn = false;

        public string ProfileType = "fabric";
        public string GithubMirrorPrefix = "";
        public string CustomMirrorURL = "";
    }

    /// <summary>
    /// Filled only by AuthService.Login. Error is set only when Success is false; the other fields
    /// only when it is true.
    /// </summary>
    public class AuthResponse
    {
        public bool Success;
        public string Error;
        public string Token;
        public string GuardToken;
        public string Username;
        public string Role;
        public int Uid;
        public string SubUntil;
    }

    public static class AuthService
    {
        /// <summary>
        /// Never throws: every failure becomes an AuthResponse with Success false and a message for
        /// the user.
        /// </summary>
        public static AuthResponse Login(string username, string password)
        {
            try
            {
                // This sets a process-wide static, so it affects every later HttpWebRequest in the
                // process, not just this one.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                string url = "https://launcher-auth.example/api/auth/login";
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                // The timeout is in milliseconds, so the request gives up after 12 seconds.
                req.Timeout = 12000;
                req.UserAgent = "PelriTra-WPF/3.0";

                // The credentials are escaped with the same rules as the config file, so a quote
                // in the password cannot break the payload.
                string payload = "{\"username\":\"" + Config.Escape(username) + "\",\"password\":\"" + Config.Escape(password) + "\"}";
                byte[] data = Encoding.UTF8.GetBytes(payload);
                req.ContentLength = data.Length;
                using (var st = req.GetRequestStream()) st.Write(data, 0, data.Length);

                // GetResponse throws WebException for non-success HTTP status codes, so only
                // success replies get here.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    // Success is true whenever a reply is read, even if it has no token. Missing
                    // fields fall back to the typed username, the player role and uid 0.
                    string json = reader.ReadToEnd();
                    // извлекаем username/role/uid из ответа
                    return new AuthResponse
                    {
                        Success = true,
                        Token = Config.ExtractJsonString(json, "token", ""),
                        GuardToken = Config.ExtractJsonString(json, "guardToken", ""),
                        Username = Config.ExtractJsonString(json, "username", username),
                        Role = Config.ExtractJsonString(json, "role", "player"),
                        Uid = Config.ExtractJsonInt(json, "uid", 0),
                        SubUntil = Config.ExtractJsonString(json, "subscription_until", "")
                    };
                }
            }
            catch (WebException wex)
            {
                // An error status still carries a body; its "error" field becomes the message, or
                // a default wrong-credentials text if it has none.
                if (wex.Response != null)
                {
                    try
                    {
                        using (var s = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                        {
                            string json = s.ReadToEnd();
                            string err = Config.ExtractJsonString(json, "error", "Неверный логин или пароль");
                            return new AuthResponse { Success = false, Error = err };
                        }
                    }
                    catch { }
                }
                // Reached when there is no response at all, such as a timeout or DNS failure, or
                // when the error body could not be read.
                return new AuthResponse { Success = false, Error = "Не удалось подключиться к серверу авторизации." };
            }
            catch (Exception ex)
            {
                // Any other failure, such as a malformed reply, shows the exception's own message.
                return new AuthResponse { Success = false, Error = ex.Message };
            }
        }
    }

    public class App : Application
    {
        /// <summary>
        /// WPF requires the UI thread to be single-threaded apartment, which this attribute sets
        /// for the entry thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // ДИАГНОСТИКА: пишем лог ДО запуска WPF — если exe крашится при старте,
            // лог точно будет с причиной
            string logPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                ".lornetia", "launcher_debug.log");
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                bool testMode = false;
                // The flag may appear anywhere in the arguments; the first element is the
                // executable path and never matches it.
                for (int i = 0; i < args.Length; i++) if (args[i] == "--test-launch") testMode = true;

                if (testMode)
                {
                    // The log folder may not exist yet, because Config has not run at this point.
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath));
                    System.IO.File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " [Main] Starting --test-launch\r\n");
                }

                App app = new App();
                MainWindow mw = new MainWindow();
                if (testMode)
                {
                    // The handler queues the call at Background priority, so it runs after the
                    // window's higher-priority startup work already queued on the dispatcher.
                    app.Startup += (s, ev) =>
                    {
                        mw.Dispatcher.BeginInvoke(new Action(() => mw.TriggerTestLaunch()),
                            System.Windows.Threading.DispatcherPriority.Background);
                    };
                }
                // Blocks until the application shuts down, so exceptions thrown during startup and
                // while running surface in the catch below.
                app.Run(mw);
            }
            catch (Exception ex)
            {
                // Logging failures are swallowed so that writing the crash log cannot raise a
                // second exception out of Main.
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(logPath));
                    System.IO.File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + " [FATAL] " + ex.ToString() + "\r\n");
                }
                catch { }
            }
        }
    }
}
