using System;
using System.Globalization;
using System.IO;

namespace LockSee
{
    /// <summary>
    /// The capsule's height ratio and whether the welcome was shown, kept as two lines in a
    /// small file; a missing or unreadable file gives the defaults.
    /// </summary>
    internal sealed class Settings
    {
        public static readonly string DefaultPath = Path.Combine(Log.Folder, "settings.txt");

        public double Ratio = 0.5;
        public bool Welcomed;

        public static Settings Load(string path)
        {
            try
            {
                string[] lines = File.ReadAllLines(path);
                return new Settings
                {
                    Ratio = double.Parse(lines[0], CultureInfo.InvariantCulture),
                    Welcomed = bool.Parse(lines[1])
                };
            }
            catch (Exception) { return new Settings(); }
        }

        public void Save(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, new[] { Ratio.ToString("R", CultureInfo.InvariantCulture), Welcomed.ToString() });
            }
            catch (Exception e) { Log.Write(e); }
        }
    }
}
