/*
 * Checks ConfigLoader against the profiles.json in the test run's base directory: the java8
 * profile's launch names, target path and downloads, and the empty Profile an unknown or null type
 * gets.
 */
using System.Collections.Generic;
using Xunit;

namespace LorneTia.Tests
{
    public class ConfigLoaderTests
    {
        [Fact]
        public void ShippedJava8ProfileGivesLaunchNamesAndDownloads()
        {
            Assert.Equal("std8", ConfigLoader.LaunchProfile("java8"));
            Assert.Equal("LorneTia", ConfigLoader.LaunchTargetName("java8"));
            Assert.Equal("servers.dat", ConfigLoader.TargetNextPath("java8"));
            List<ConfigLoader.ServerDownload> downloads = ConfigLoader.GetServerDownloads("java8");
            Assert.NotEmpty(downloads);
            foreach (ConfigLoader.ServerDownload download in downloads)
            {
                // Download paths must be game-relative, never rooted, and every URL must come from
                // the one downloads host.
                Assert.False(download.DestPath.StartsWith("/"));
                Assert.StartsWith("https://downloads.launcher.example/downloads/", download.Url);
            }
        }

        [Fact]
        public void UnknownProfileHasNoDownloads()
        {
            Assert.Empty(ConfigLoader.GetServerDownloads("fabric"));
            Assert.Null(ConfigLoader.LaunchTargetName(null));
        }
    }
}
