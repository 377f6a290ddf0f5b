using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace LorneTia
{
    /// <summary>
    /// Reads the launch profiles from profiles.json beside the program, keyed by
    /// Config.ProfileType. An unknown profile has no downloads and no launch names.
    /// </summary>
    public static class ConfigLoader
    {
        public class ServerDownload
        {
            // Relative to the game folder, with / between the parts.
            public string DestPath;
            public string Url;
        }

        public class Profile
        {
            public string LaunchProfile;
            public string LaunchTargetName;
            public string TargetNextPath;
            public List<ServerDownload> Downloads = new List<ServerDownload>();
        }

        private static Profile Get(string profileType)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "profiles.json");
            Dictionary<string, Profile> profiles = new JavaScriptSerializer().Deserialize<Dictionary<string, Profile>>(File.ReadAllText(path));
            Profile profile;
            return profileType != null && profiles.TryGetValue(profileType, out profile) ? profile : new Profile();
        }

        public static List<ServerDownload> GetServerDownloads(string profileType)
        {
            return Get(profileType).Downloads;
        }

        /// <summary>
        /// The game-relative path that each downloaded file is also copied to when nothing is
        /// there yet.
        /// </summary>
        public static string TargetNextPath(string profileType)
        {
            return Get(profileType).TargetNextPath;
        }

        /// <summary>
        /// For java8, the case of the launch switch: wildworld401, wildstab401 or std8.
        /// </summary>
        public static string LaunchProfile(string profileType)
        {
            return Get(profileType).LaunchProfile;
        }

        /// <summary>
        /// What --version gets before its _std8 or _j21 suffix.
        /// </summary>
        public static string LaunchTargetName(string profileType)
        {
            return Get(profileType).LaunchTargetName;
        }
    }
}
