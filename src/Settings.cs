/*
 * Holds the four user settings with their defaults, reads them from a per-user registry key and
 * writes them back as DWORD values. A missing key or value leaves that field at its default, and
 * Save creates the key when needed and overwrites all four values.
 */
using Microsoft.Win32;
using System;

namespace JollySaver
{
    // User settings, kept in the current user's registry
    internal class Settings
    {
        const string KEY = @"Software\JollySaver";

        public int Density = 1;          // 0 Sparse, 1 Normal, 2 Dense
        public int SceneSeconds = 20;
        public bool Hdr = true;
        public int PeakNits = 2000;

        // Spacing factor for the layouts: larger is sparser.
        public float DensityScale { get { return Density == 0 ? 1.3f : Density == 2 ? 0.75f : 1f; } }

        // Stored values are brought into the ranges the settings dialog accepts.
        public static Settings Load()
        {
            var s = new Settings();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KEY))
            {
                if (k == null) return s;
                s.Density = Clamp(k.GetValue("Density"), 0, 2, s.Density);
                s.SceneSeconds = Clamp(k.GetValue("SceneSeconds"), 15, 300, s.SceneSeconds);
                // Hdr is read as 0 or 1, so a stored 5 clamps to 1 and reads as true, and a
                // missing value falls back to 1.
                s.Hdr = Clamp(k.GetValue("Hdr"), 0, 1, 1) == 1;
                s.PeakNits = Clamp(k.GetValue("PeakNits"), 400, 10000, s.PeakNits);
            }
            return s;
        }

        static int Clamp(object v, int min, int max, int def)
        {
            // A DWORD comes back boxed as an int, and anything else, including null for a missing
            // value, yields def; for example a stored Density of 7 gives Max(0, Min(2, 7)) = 2.
            return v is int i ? Math.Max(min, Math.Min(max, i)) : def;
        }

        public void Save()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KEY))
            {
                k.SetValue("Density", Density, RegistryValueKind.DWord);
                k.SetValue("SceneSeconds", SceneSeconds, RegistryValueKind.DWord);
                k.SetValue("Hdr", Hdr ? 1 : 0, RegistryValueKind.DWord);
                k.SetValue("PeakNits", PeakNits, RegistryValueKind.DWord);
            }
        }
    }
}
