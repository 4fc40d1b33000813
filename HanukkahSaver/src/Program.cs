using System;
using System.Windows.Forms;

namespace HanukkahSaver
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Form f = MakeForm(args);
            if (f != null) Application.Run(f);
            return 0;
        }

        // Windows starts a .scr with /s (full screen), /p NNNN (the small preview in its dialog,
        // which is not drawn) or /c, /c:NNNN and no argument (the settings). Lowercased, as in
        // setup, so switches match in any case.
        internal static Form MakeForm(string[] args)
        {
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (mode.StartsWith("/s")) return new SaverForm(Settings.Load());
            if (mode.StartsWith("/p")) return null;
            return new SettingsForm(Settings.Load());
        }
    }
}
