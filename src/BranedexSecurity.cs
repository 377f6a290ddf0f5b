/*
 * Prepares a protected game client for launch and checks a license tied to this machine. Prepare
 * checks the SHA-256 of the protected loader and jar against release.json and puts that loader
 * first on the classpath. It then returns a Base64 release key, found on disk or fetched from a
 * server with the guard token, whose hash prefix matches keyId. The license class derives a
 * hardware id, picks a license key from files, encrypted storage or the username, and asks verify
 * endpoints. A positive answer is cached in an AES-encrypted file, which later serves when no
 * endpoint answers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LorneTia {

    public static class BranedexProtection {
        /// <summary>
        /// Returns null when release.json is absent; otherwise it returns a key or throws. The
        /// classpath is changed in place before the key is resolved, so a later exception leaves it
        /// already altered.
        /// </summary>
        public static string Prepare(string gameDir, List<string> classpath, string guardToken) {
            string protectedDir = Path.Combine(gameDir, "branedex-protection");
            string metaPath = Path.Combine(protectedDir, "release.json");
            if (!File.Exists(metaPath)) return null;

            string meta = File.ReadAllText(metaPath);
            string keyId = Config.ExtractJsonString(meta, "keyId", "");
            string loaderPath = Path.Combine(protectedDir, "fabric-loader-branedex.jar");
            string jarPath = Path.Combine(protectedDir, "client-protected.jar");
            // Missing hash entries default to an empty string and fail the 64-character check in
            // VerifyHash, so an incomplete release.json throws rather than skipping verification.
            VerifyHash(loaderPath, Config.ExtractJsonString(meta, "loaderSha256", ""));
            VerifyHash(jarPath, Config.ExtractJsonString(meta, "sha256", ""));
            // Drops every entry whose file name starts with "fabric-loader" in any case. The
            // protected loader then goes to index 0, ahead of all other entries.
            classpath.RemoveAll(delegate(string p) {
                return Path.GetFileName(p).StartsWith("fabric-loader", StringComparison.OrdinalIgnoreCase);
            });
            classpath.Insert(0, loaderPath);

            string key = null;
            List<string> keyCandidates = new List<string> {
                Path.Combine(protectedDir, "release.key"),
                Path.Combine(protectedDir, "private", "release.key")
            };

            try {
                // Adds a private/release.key and a release.key candidate for each subdirectory of
                // this fixed directory. Any error while listing it is swallowed, leaving only the
                // two local candidates.
                string builderReleases = @"C:\Users\user\Documents\BranedexMEGAOBF\releases";
                if (Directory.Exists(builderReleases)) {
                    foreach (string dir in Directory.GetDirectories(builderReleases)) {
                        keyCandidates.Add(Path.Combine(dir, "private", "release.key"));
                        keyCandidates.Add(Path.Combine(dir, "release.key"));
                    }
                }
            } catch { }

            // Candidates are tried in list order: release.key, then private/release.key, then the
            // builder directories. The first file that matches keyId wins.
            foreach (string candidate in keyCandidates) {
                if (File.Exists(candidate)) {
                    try {
                        byte[] keyBytes = File.ReadAllBytes(candidate);
                        // Only files of exactly 32 bytes qualify. A key is identified by the first
                        // 8 bytes of its SHA-256 as 16 lowercase hex characters, so a hash
                        // starting 0x3F,0xA0 gives an id beginning "3fa0". Read errors on one
                        // candidate are ignored and the next is tried.
                        if (keyBytes.Length == 32) {
                            using (SHA256 sha = SHA256.Create()) {
                                byte[] hash = sha.ComputeHash(keyBytes);
                                string hashHex = BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
                                if (hashHex == keyId) {
                                    key = Convert.ToBase64String(keyBytes);
                                    break;
                                }
                            }
                        }
                    } catch { }
                }
            }

            // The network path needs the guard token. Without one, the user is told to log in
            // again.
            if (String.IsNullOrEmpty(key)) {
                if (String.IsNullOrEmpty(guardToken)) {
                    throw new Exception("Для защищённого клиента войдите в аккаунт заново.");
                }
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("https://launcher.example/api/launcher/key");
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Headers["Authorization"] = "Bearer " + guardToken;
                req.Timeout = 15000;
                // Redirects are not followed, so the key request only ever reaches the first URL.
                req.AllowAutoRedirect = false;

                // The JSON body is built by concatenation, with keyId passed through
                // Config.Escape.
                byte[] body = Encoding.UTF8.GetBytes("{\"keyId\":\"" + Config.Escape(keyId) + "\"}");
                req.ContentLength = body.Length;
                using (Stream requestStream = req.GetRequestStream()) {
                    requestStream.Write(body, 0, body.Length);
                }

                string resp;
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse()) {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                        resp = reader.ReadToEnd();
                    }
                }

                // The server must echo the requested keyId; any other value is rejected before the
                // key is even decoded.
                if (Config.ExtractJsonString(resp, "keyId", "") != keyId) {
                    throw new Exception("Несовместимый ключ релиза.");
                }
                key = Config.ExtractJsonString(resp, "key", "");
                // Invalid Base64 throws out of Prepare here. Only a 32-byte value whose hash
                // prefix equals keyId is accepted, the same rule used for local files.
                byte[] decoded = Convert.FromBase64String(key);
                try {
                    if (decoded.Length != 32) {
                        throw new Exception("Некорректный ключ релиза.");
                    }
                    using (SHA256 sha = SHA256.Create()) {
                        byte[] hash = sha.ComputeHash(decoded);
                        string hashHex = BitConverter.ToString(hash, 0, 8).Replace("-", "").ToLowerInvariant();
                        if (hashHex != keyId) {
                            throw new Exception("Ключ не соответствует релизу.");
                        }
                    }
                } finally {
                    // The decoded bytes are zeroed whether or not the checks pass. The Base64
                    // string in key is still what gets returned.
                    Array.Clear(decoded, 0, decoded.Length);
                }
            }

            return key;
        }

        /// <summary>
        /// Requires exactly 64 expected characters, the full hex form of a SHA-256. The comparison
        /// ignores case, so uppercase hex in the metadata is accepted.
        /// </summary>
        private static void VerifyHash(string path, string expected) {
            if (expected.Length != 64 || !File.Exists(path)) {
                throw new Exception("Защищённый релиз установлен не полностью.");
            }
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path)) {
                string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (!String.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) {
                    throw new Exception("Повреждён файл релиза: " + Path.GetFileName(path));
                }
            }
        }
    }

    public static class BranedexLicense {
        private static readonly string SecretSalt = "<STORAGE_SALT_PLACEHOLDER>";

        /// <summary>
        /// Uses PowerShell to read the board serial, the first processor id and the serial of the
        /// disk holding the system drive, joined by ":::". The result is upper-cased and hashed to
        /// 64 uppercase hex characters. ReadToEnd blocks until the process closes its output, so
        /// the 5-second wait applies only afterwards.
        /// </summary>
        public static string GetHwid() {
            try {
                ProcessStartInfo psi = new ProcessStartInfo {
                    FileName = "powershell.exe",
                    Arguments = "-NoProfile -NonInteractive -Command \"$b = (Get-CimInstance Win32_BaseBoard).SerialNumber; $c = (Get-CimInstance Win32_Processor | Select-Object -First 1).ProcessorId; $d = (Get-Disk -Number (Get-Partition -DriveLetter ($env:SystemDrive.TrimEnd(':'))).DiskNumber).SerialNumber; Write-Output ($b + ':::' + $c + ':::' + $d)\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using (Process p = Process.Start(psi)) {
                    string output = p.StandardOutput.ReadToEnd().Trim();
                    p.WaitForExit(5000);
                    // If all three queries return nothing, the output is "::::::", and removing
                    // the separators leaves it empty, so the fallback is used.
                    if (!String.IsNullOrEmpty(output.Replace(":::", ""))) {
                        using (SHA256 sha = SHA256.Create()) {
                            // Upper-casing before hashing makes the id independent of the letter
                            // case of the reported serials.
                            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(output.ToUpperInvariant()));
                            return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
                        }
                    }
                }
            } catch { }
            // Reached on any failure or empty output. It hashes the machine name, processor count
            // and user domain name, so the id can change if any of these change.
            using (SHA256 sha = SHA256.Create()) {
                byte[] fallback = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + ":::" + Environment.ProcessorCount + ":::" + Environment.UserDomainName));
                return BitConverter.ToString(fallback).Replace("-", "").ToUpperInvariant();
            }
        }

        /// <summary>
        /// Creates the .lornetia folder under roaming AppData on first use. Every call returns the
        /// same file path.
        /// </summary>
        public static string GetEncryptedStoragePath() {
            string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string fullPath = Path.Combine(appDataPath, ".lornetia");
            if (!Directory.Exists(fullPath)) {
                Directory.CreateDirectory(fullPath);
            }
            return Path.Combine(fullPath, "license_hwid.enc");
        }

        /// <summary>
        /// The file holds 16 random IV bytes followed by the AES-CBC ciphertext of
        /// "licenseKey\nhwid". The AES key is the SHA-256 of SecretSalt, so it is identical on
        /// every run. All errors are swallowed, so a failed cache write never affects verification.
        /// </summary>
        public static void SaveLocalEncrypted(string licenseKey, string hwid) {
            try {
                string path = GetEncryptedStoragePath();
                byte[] key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(SecretSalt));
                byte[] iv = new byte[16];
                new RNGCryptoServiceProvider().GetBytes(iv);
                using (AesManaged aes = new AesManaged()) {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    byte[] payload = Encoding.UTF8.GetBytes(licenseKey + "\n" + hwid);
                    using (ICryptoTransform enc = aes.CreateEncryptor()) {
                        byte[] encrypted = enc.TransformFinalBlock(payload, 0, payload.Length);
                        using (MemoryStream ms = new MemoryStream()) {
                            ms.Write(iv, 0, iv.Length);
                            ms.Write(encrypted, 0, encrypted.Length);
                            File.WriteAllBytes(path, ms.ToArray());
                        }
                    }
                }
            } catch { }
        }

        /// <summary>
        /// Returns [licenseKey, hwid] or null. Null covers a missing file, a file of 16 bytes or
        /// fewer, a decryption or padding failure, and content without a newline.
        /// </summary>
        public static string[] LoadLocalEncrypted() {
            try {
                string path = GetEncryptedStoragePath();
                if (!File.Exists(path)) return null;
                byte[] data = File.ReadAllBytes(path);
                if (data.Length <= 16) return null;
                byte[] key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(SecretSalt));
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                byte[] encrypted = new byte[data.Length - 16];
                Buffer.BlockCopy(data, 16, encrypted, 0, encrypted.Length);
                using (AesManaged aes = new AesManaged()) {
                    aes.Key = key;
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform dec = aes.CreateDecryptor()) {
                        byte[] decrypted = dec.TransformFinalBlock(encrypted, 0, encrypted.Length);
                        string content = Encoding.UTF8.GetString(decrypted);
                        // Splitting into at most two parts keeps any later newlines inside the
                        // second element; for example "ABC\nD\nE" gives ["ABC", "D\nE"].
                        string[] parts = content.Split(new char[] { '\n' }, 2);
                        if (parts.Length == 2) return parts;
                    }
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Sources are tried in order: gameDir/license.key, AppData/.lornetia/license.key, the
        /// encrypted cache, the trimmed username, then a fixed literal. Every path returns a
        /// non-null string.
        /// </summary>
        public static string ResolveLicenseKey(string gameDir, string authUsername) {
            try {
                if (!String.IsNullOrEmpty(gameDir)) {
                    string localKeyFile = Path.Combine(gameDir, "license.key");
                    if (File.Exists(localKeyFile)) {
                        string content = File.ReadAllText(localKeyFile).Trim();
                        if (!String.IsNullOrEmpty(content)) return content;
                    }
                }
                string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string globalKeyFile = Path.Combine(appDataPath, ".lornetia", "license.key");
                if (File.Exists(globalKeyFile)) {
                    string content = File.ReadAllText(globalKeyFile).Trim();
                    if (!String.IsNullOrEmpty(content)) return content;
                }
            } catch { }

            string[] enc = LoadLocalEncrypted();
            if (enc != null && !String.IsNullOrEmpty(enc[0])) {
                return enc[0];
            }
            if (!String.IsNullOrEmpty(authUsername)) {
                return authUsername.Trim();
            }
            return "license_default";
        }

        public static bool VerifyLicense(string licenseKey) {
            if (String.IsNullOrEmpty(licenseKey)) return false;
            string hwid = GetHwid();
            // Endpoints are tried in order, and the loop stops at the first one that reports the
            // key valid.
            string[] endpoints = { "https://launcher.example/api/license/verify", "http://localhost:3000/api/license/verify" };
            bool verified = false;
            bool invalid = false;
            foreach (string url in endpoints) {
                try {
                    // This sets the process-wide protocol setting on each attempt, which also
                    // affects other requests in the process.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12;
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentType = "application/json; charset=utf-8";
                    request.Timeout = 6000;
                    request.UserAgent = "PelriTra-License/3.0";
                    string jsonPayload = "{\"licenseKey\":\"" + Config.Escape(licenseKey) + "\",\"hwid\":\"" + Config.Escape(hwid) + "\"}";
                    byte[] bytes = Encoding.UTF8.GetBytes(jsonPayload);
                    request.ContentLength = bytes.Length;
                    using (Stream stream = request.GetRequestStream()) {
                        stream.Write(bytes, 0, bytes.Length);
                    }
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                            string benchmark = reader.ReadToEnd();
                            // Success is a plain substring match, so a body written as "valid":
                            // true with a space would not count.
                            if (benchmark.Contains("\"valid\":true")) {
                                verified = true;
                                break;
                            }
                        }
                    }
                } catch (WebException webEx) {
                    HttpWebResponse errResp = webEx.Response as HttpWebResponse;
                    if (errResp != null) {
                        // A 403 or 400 from any endpoint marks the key invalid and stops trying.
                        // Timeouts and other errors move on to the next endpoint.
                        if (errResp.StatusCode == HttpStatusCode.Forbidden || errResp.StatusCode == HttpStatusCode.BadRequest) {
                            invalid = true;
                            break;
                        }
                    }
                } catch { }
            }
            // An explicit rejection wins over the cache, so a rejected key is not accepted
            // offline.
            if (invalid) {
                return false;
            }
            if (verified) {
                // A confirmed key refreshes the cache with the current hardware id.
                SaveLocalEncrypted(licenseKey, hwid);
                return true;
            }
            // Offline fallback: both the cached key and the cached hardware id must equal the
            // current values exactly, so a hardware change or a different key fails.
            string[] local = LoadLocalEncrypted();
            if (local != null && local.Length == 2 && local[0] == licenseKey && local[1] == hwid) {
                return true;
            }
            return false;
        }
    }
}
