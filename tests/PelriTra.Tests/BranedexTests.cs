/*
 * Tests the licence-key lookup and the protected-client release check in temporary folders. The
 * licence tests use TempDir and a local listener as the licence server; the protection tests give
 * each test a fresh game folder, write jars and a release.json into its branedex-protection
 * subfolder, and check what BranedexProtection.Prepare returns, throws and does to the classpath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace LorneTia.Tests
{
    public class BranedexLicenseTests : SettingsFolderTest
    {
        [Fact]
        public void ResolveLicenseKeyPrefersGameFolderKeyThenAccountNameThenDefault()
        {
            // The key file wins and is trimmed of its spaces and newline, even though an account
            // name is also given.
            File.WriteAllText(Path.Combine(TempDir, "license.key"), " GAME-KEY \n");
            Assert.Equal("GAME-KEY", BranedexLicense.ResolveLicenseKey(TempDir, "neo"));

            File.Delete(Path.Combine(TempDir, "license.key"));
            // With the file gone the account name is used, trimmed; an empty name falls back to
            // the fixed default.
            Assert.Equal("neo", BranedexLicense.ResolveLicenseKey(TempDir, " neo "));
            Assert.Equal("license_default", BranedexLicense.ResolveLicenseKey(TempDir, ""));
        }

        [Fact]
        public void VerifyLicenseRefusesEmptyKeyAndKeyTheServerRefuses()
        {
            Assert.False(BranedexLicense.VerifyLicense(""));

            // The licence server that the code names at localhost:3000, played by a listener that
            // always refuses.
            using (TestServer server = new TestServer("http://localhost:3000/", 403, "{\"valid\":false}"))
            {
                // A 403 with valid false counts as a refusal; the request must go to the verify
                // path with the key in a licenseKey JSON field.
                Assert.False(BranedexLicense.VerifyLicense("SOME-KEY"));
                Assert.Equal("/api/license/verify", server.LastPath);
                Assert.Contains("\"licenseKey\":\"SOME-KEY\"", server.LastBody);
            }
            Assert.Null(BranedexLicense.LoadLocalEncrypted());
        }
    }

    public class BranedexProtectionTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the Guid gives every test its own folder.
        /// </summary>
        private readonly string gameDir = Path.Combine(Path.GetTempPath(), "pelritra-release-" + Guid.NewGuid().ToString("N"));
        private readonly string protectedDir;

        public BranedexProtectionTests()
        {
            protectedDir = Path.Combine(gameDir, "branedex-protection");
            Directory.CreateDirectory(protectedDir);
        }

        public void Dispose()
        {
            try { Directory.Delete(gameDir, true); } catch { }
        }

        private static string Hex(byte[] hash, int count)
        {
            // Dropping BitConverter's dashes leaves 2*count lowercase hex digits: 8 bytes give 16,
            // 32 give a full SHA-256's 64.
            return BitConverter.ToString(hash, 0, count).Replace("-", "").ToLowerInvariant();
        }

        // Writes both jars and a release.json whose hashes match them, for the given key.
        private void WriteRelease(byte[] key, string loaderSha256 = null)
        {
            File.WriteAllText(Path.Combine(protectedDir, "fabric-loader-branedex.jar"), "loader");
            File.WriteAllText(Path.Combine(protectedDir, "client-protected.jar"), "client");
            using (SHA256 sha = SHA256.Create())
            {
                // The key id is the first 8 bytes of the key's SHA-256; a non-null loaderSha256
                // replaces the loader's real hash so a test can plant a mismatch.
                string keyId = Hex(sha.ComputeHash(key), 8);
                string loaderHash = loaderSha256 ?? Hex(sha.ComputeHash(File.ReadAllBytes(Path.Combine(protectedDir, "fabric-loader-branedex.jar"))), 32);
                string jarHash = Hex(sha.ComputeHash(File.ReadAllBytes(Path.Combine(protectedDir, "client-protected.jar"))), 32);
                File.WriteAllText(Path.Combine(protectedDir, "release.json"),
                    "{\"keyId\":\"" + keyId + "\",\"loaderSha256\":\"" + loaderHash + "\",\"sha256\":\"" + jarHash + "\"}");
            }
        }

        [Fact]
        public void NoReleaseGivesNull()
        {
            Assert.Null(BranedexProtection.Prepare(gameDir, new List<string>(), "guard"));
        }

        [Fact]
        public void CompleteReleaseGivesKeyAndPutsItsLoaderFirst()
        {
            byte[] key = new byte[32];
            new Random(3).NextBytes(key);
            WriteRelease(key);
            File.WriteAllBytes(Path.Combine(protectedDir, "release.key"), key);
            List<string> classpath = new List<string> { "/libs/a.jar", "/libs/fabric-loader-0.20.1.jar", "/libs/b.jar" };

            // With release.key present the key comes back Base64-encoded even with a null guard
            // token.
            Assert.Equal(Convert.ToBase64String(key), BranedexProtection.Prepare(gameDir, classpath, null));
            // The classpath is changed in place: the fabric-loader entry is dropped and the
            // protected loader goes to the front, the rest keeping their order.
            Assert.Equal(new List<string> { Path.Combine(protectedDir, "fabric-loader-branedex.jar"), "/libs/a.jar", "/libs/b.jar" }, classpath);
        }

        [Fact]
        public void BrokenOrKeylessReleaseThrows()
        {
            byte[] key = new byte[32];
            // Sixty-four zeros do not match the loader jar's hash, so Prepare throws an Exception
            // whose message names that jar.
            WriteRelease(key, new string('0', 64));
            Exception hashError = Assert.Throws<Exception>(() => BranedexProtection.Prepare(gameDir, new List<string>(), "guard"));
            Assert.Contains("fabric-loader-branedex.jar", hashError.Message);

            WriteRelease(key);
            // Hashes now match, but with no release.key and an empty guard token Prepare throws
            // with this exact message.
            Exception keyError = Assert.Throws<Exception>(() => BranedexProtection.Prepare(gameDir, new List<string>(), ""));
            Assert.Equal("Для защищённого клиента войдите в аккаунт заново.", keyError.Message);
        }
    }
}
