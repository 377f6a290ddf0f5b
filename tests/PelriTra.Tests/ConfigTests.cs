/*
 * Round-trips Config through Save and Load in the settings folder under TempDir, and checks the
 * two corrections Load makes to saved values.
 */
using System.IO;
using Xunit;

namespace LorneTia.Tests
{
    public class ConfigTests : SettingsFolderTest
    {
        [Fact]
        public void SaveThenLoadKeepsEverySetting()
        {
            // JvmArgs holds embedded quotes, a trailing backslash and an escaped quote, so the
            // equality below proves the JSON escaping survives both ways.
            Config saved = new Config
            {
                RamMb = 6144,
                GameDir = @"D:\Games\LorneTia\",
                JvmArgs = "-Dname=\"a b\" -Dpath=C:\\x\\ -Dq=\\\"",
                AuthToken = "tok",
                GuardToken = "guard",
                AuthUsername = "neo",
                AuthUid = 7,
                AuthExpiresAt = "2027-01-01",
                ProfileType = "java8",
                GithubMirrorPrefix = "https://mirror.example/",
                CustomMirrorURL = "https://custom.example/"
            };
            saved.Save();
            Assert.True(File.Exists(Path.Combine(TempDir, ".lornetia", "launcher_config.json")));

            Config loaded = Config.Load();
            // A token with a non-zero uid counts as signed in, and Nickname here equals
            // AuthUsername.
            Assert.True(loaded.IsLoggedIn);
            Assert.Equal("neo", loaded.Nickname);
            Assert.Equal(6144, loaded.RamMb);
            Assert.Equal(saved.GameDir, loaded.GameDir);
            Assert.Equal(saved.JvmArgs, loaded.JvmArgs);
            Assert.Equal("tok", loaded.AuthToken);
            Assert.Equal("guard", loaded.GuardToken);
            Assert.Equal(7, loaded.AuthUid);
            Assert.Equal("2027-01-01", loaded.AuthExpiresAt);
            Assert.Equal("java8", loaded.ProfileType);
            Assert.Equal("https://mirror.example/", loaded.GithubMirrorPrefix);
            Assert.Equal("https://custom.example/", loaded.CustomMirrorURL);
        }

        [Fact]
        public void LoadSignsOutUidZeroAndResetsAppDataGameDir()
        {
            // Uid 0 signs the user out even with a token, and a game folder under AppData Roaming
            // is replaced by the fixed C:\LorneTia.
            new Config { AuthToken = "tok", AuthUsername = "neo", AuthUid = 0, GameDir = @"C:\Users\neo\AppData\Roaming\game" }.Save();

            Config loaded = Config.Load();
            Assert.False(loaded.IsLoggedIn);
            Assert.Equal(@"C:\LorneTia", loaded.GameDir);
        }
    }
}
