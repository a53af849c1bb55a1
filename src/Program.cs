/*
 * Entry point. The scheduled-task arguments run their work without any window and before any
 * WinForms call, since a scheduled run has no desktop to show one on; --auto-review opens the Auto
 * check window on its own; anything else starts the main window with its tray icon and watchdog.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace PcMaintenance
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string updateRoot = Environment.GetEnvironmentVariable("PC_MAINTENANCE_UPDATE_ROOT");
            if (!string.IsNullOrEmpty(updateRoot)) UpdateRelease.Root = updateRoot;
            if (Has(args, AutoCheckRules.RunArgument)) return AutoCheckBackground.RunScheduledCheck();
            if (Has(args, AutoCheckRules.AutoHealArgument)) return AutoCheckBackground.RunAutoHeal();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (Has(args, AutoCheckRules.ReviewArgument))
            {
                string language = SettingsStore.Load(SettingsStore.DefaultPath()).Language;
                using (AutoCheckWindow window = new AutoCheckWindow(language))
                {
                    Dashboard.Translate(window, language);
                    Dashboard.CloseOnEscape(window);
                    Application.Run(window);
                }
                return 0;
            }
            Application.Run(new Dashboard { EnableTrayOnClose = true });
            return 0;
        }

        private static bool Has(string[] args, string argument)
        {
            return args.Any(a => string.Equals(a, argument, StringComparison.OrdinalIgnoreCase));
        }
    }
}
