/*
 * xUnit tests that check Settings saves and loads a round trip, and falls back to the defaults.
 * Each test uses its own new temp folder.
 */
using System;
using System.IO;
using Xunit;

namespace LockSee.Tests
{
    public class SettingsTests
    {
        private static string TempPath()
        {
            // The GUID folder is not created here, so Save must create it itself.
            return Path.Combine(Path.GetTempPath(), "LockSee.Tests." + Guid.NewGuid().ToString("N"), "settings.txt");
        }

        [Fact]
        public void SavedRatioAndWelcomeComeBackOnNextLoad()
        {
            string path = TempPath();
            var saved = new Settings { Ratio = 0.25, Welcomed = true };
            saved.Save(path);
            var loaded = Settings.Load(path);
            // 0.25 is exact in binary, and "R" keeps it exact through the text file.
            Assert.Equal(0.25, loaded.Ratio);
            Assert.True(loaded.Welcomed);
        }

        [Fact]
        public void MissingOrUnreadableFileGivesDefaults()
        {
            string path = TempPath();
            var missing = Settings.Load(path);
            Assert.Equal(0.5, missing.Ratio);
            Assert.False(missing.Welcomed);

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The first line does not parse and there is no second line, so Load catches the
            // failure and returns the defaults.
            File.WriteAllText(path, "not a number\n");
            var unreadable = Settings.Load(path);
            Assert.Equal(0.5, unreadable.Ratio);
            Assert.False(unreadable.Welcomed);
        }
    }
}
