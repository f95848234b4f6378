using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class SolbeLioTrial
{
    /// <summary>
    /// The start time is kept per machine, while the last-seen time is kept per user under the same
    /// subkey path.
    /// </summary>
    private const string MachineKey = @"SOFTWARE\SolbeLioPro\Trial7Days";
    private const string UserKey = @"SOFTWARE\SolbeLioPro\Trial7Days";
    /// <summary>
    /// 7 × 86,400 s × 10,000,000 ticks/s = 6,048,000,000,000 ticks.
    /// </summary>
    private const long DurationTicks = 7L * 24L * 60L * 60L * TimeSpan.TicksPerSecond;

    [STAThread]
    private static int Main(string[] args)
    {
        // Exit codes: 0 allowed, 1 refused or error, 2 initialize failed, 3 self-test failed.
        try
        {
            if (args.Length == 1 && args[0] == "--initialize")
                return Initialize() ? 0 : 2;
            if (args.Length == 1 && args[0] == "--self-test")
                return SelfTest() ? 0 : 3;

            if (Check())
                return 0;

            return 1;
        }
        catch (Exception ex)
        {
            Show(
                "Não foi possível verificar o período de avaliação. " + ex.Message,
                "No se pudo verificar el período de prueba. " + ex.Message,
                "The trial period could not be verified. " + ex.Message,
                "Не удалось проверить пробный период. " + ex.Message);
            return 1;
        }
    }

    private static bool Initialize()
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(MachineKey))
        {
            if (key == null) return false;
            // Keeps an existing StartUtc, so repeating --initialize never restarts the trial.
            if (key.GetValue("StartUtc") == null)
                key.SetValue("StartUtc", DateTime.UtcNow.Ticks.ToString(), RegistryValueKind.String);
        }
        return true;
    }

    /// <summary>
    /// The window is half-open: start + DurationTicks - 1 is valid and start + DurationTicks is
    /// expired. A clock earlier than start or than the last recorded launch also fails.
    /// </summary>
    private static bool Valid(long start, long last, long now)
    {
        return start > 0
            && now >= start
            && now >= last
            && now - start < DurationTicks;
    }

    private static bool Check()
    {
        long start;
        using (RegistryKey machine = Registry.LocalMachine.OpenSubKey(MachineKey))
        {
            if (machine == null || !long.TryParse(machine.GetValue("StartUtc") as string, out start))
                throw new InvalidOperationException("Trial installation record missing.");
        }

        long now = DateTime.UtcNow.Ticks;
        using (RegistryKey user = Registry.CurrentUser.CreateSubKey(UserKey))
        {
            if (user == null) throw new InvalidOperationException("Trial state unavailable.");
            // Defaulting to start lets a first run with no LastSeenUtc pass the backwards-clock
            // check.
            long last = start;
            object value = user.GetValue("LastSeenUtc");
            if (value != null && !long.TryParse(value as string, out last))
                throw new InvalidOperationException("Trial state is invalid.");
            if (!Valid(start, last, now))
                return ActivatePaidLicense();

            // Only written after a passing check, so an expired or rolled-back run leaves the
            // stored value unchanged.
            user.SetValue("LastSeenUtc", now.ToString(), RegistryValueKind.String);
        }
        return true;
    }

    private static bool ActivatePaidLicense()
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SolbeLioActivation.exe");
        if (!File.Exists(path))
            throw new FileNotFoundException("License activation component missing.", path);

        ProcessStartInfo info = new ProcessStartInfo(path);
        info.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
        info.UseShellExecute = false;
        using (Process process = Process.Start(info))
        {
            if (process == null) return false;
            // Blocks until the activation tool exits; only its exit code 0 counts as licensed.
            process.WaitForExit();
            return process.ExitCode == 0;
        }
    }

    private static string Language()
    {
        string lang = "pt";
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SolbeLioPro", "settings.ini");
        // The per-user settings file takes precedence over language.ini.
        if (!File.Exists(path))
            path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "language.ini");
        if (File.Exists(path))
        {
            foreach (string line in File.ReadAllLines(path))
            {
                // If several lines match, the last one wins.
                if (line.TrimStart().StartsWith("Language=", StringComparison.OrdinalIgnoreCase))
                    lang = line.Substring(line.IndexOf('=') + 1).Trim();
            }
        }
        return lang;
    }

    private static void Show(string pt, string es, string en, string ru)
    {
        string lang = Language();
        // Any unrecognised code falls back to Portuguese.
        string text = lang == "es" ? es : lang == "en" ? en : lang == "ru" ? ru : pt;
        MessageBox.Show(text, "SolbeLio Pro Trial", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static bool SelfTest()
    {
        long start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        return Valid(start, start, start)
            && Valid(start, start, start + DurationTicks - 1)
            && !Valid(start, start, start + DurationTicks)
            && !Valid(start, start + 100, start + 99);
    }
}
