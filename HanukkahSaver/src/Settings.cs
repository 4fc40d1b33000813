using System.Globalization;
using Microsoft.Win32;

namespace HanukkahSaver
{
    /// <summary>
    /// The user's choices, under the key that setup's uninstall deletes. Missing values keep
    /// their defaults.
    /// </summary>
    class Settings
    {
        const string Key = @"Software\FestivalOfLightsSaver";
        public float DensityScale = 1f;
        public float SceneSeconds = 30f;    // well above Choreo's 4.5 s crossfade

        public static Settings Load()
        {
            Settings s = new Settings();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
            {
                if (k == null) return s;
                s.DensityScale = Read(k, "DensityScale", s.DensityScale);
                s.SceneSeconds = Read(k, "SceneSeconds", s.SceneSeconds);
            }
            return s;
        }

        static float Read(RegistryKey k, string name, float fallback)
        {
            float v;
            // Stored as invariant text, so a comma locale reads back what a dot locale wrote.
            return float.TryParse(k.GetValue(name) as string, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : fallback;
        }

        public void Save()
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key))
            {
                k.SetValue("DensityScale", DensityScale.ToString(CultureInfo.InvariantCulture));
                k.SetValue("SceneSeconds", SceneSeconds.ToString(CultureInfo.InvariantCulture));
            }
        }
    }
}
