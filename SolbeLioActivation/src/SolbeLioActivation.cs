/*
 * Decides whether a program may start by checking a license key against a KeyAuth web API, with
 * exit code 0 meaning allowed. Authorize reads the app identity from keyauth.ini beside the
 * executable and derives a device id from the system volume serial. It first tries a per-user
 * encrypted cache, and a check recorded under 72 hours ago allows the start with no network call.
 * Otherwise it prompts for a key or reuses the cached one, opens a session with an init request
 * and then sends a license request. On success it rewrites the cache with the current time.
 * Messages come from a four-language table chosen at startup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal static class SolbeLioActivation
{
    /// <summary>
    /// 72 hours is 259200 seconds, the window in which a cached successful check is accepted
    /// without contacting the server.
    /// </summary>
    const long RecheckSeconds = 72L * 60L * 60L;
    const string ApiUrl = "https://keyauth.win/api/1.3/";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Called with null name and file-system buffers of size 0, so only the volume serial is read.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern bool GetVolumeInformation(string root, StringBuilder name, int nameSize, out uint serial, out uint maxComponent, out uint flags, StringBuilder fileSystem, int fsSize);

    static string AppDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    static string CachePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SolbeLioPro", "license.dat"); } }

    static string Language = "pt";
    /// <summary>
    /// Starts as the built-in address; Authorize replaces it when keyauth.ini gives a Url, and
    /// Request posts to whatever it holds at that moment.
    /// </summary>
    static string Url = ApiUrl;

    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        LoadLanguage();
        // Cache self-test: exits 0 when a cache matching this device decrypts and parses, 2
        // otherwise. The age of the cache is not checked.
        if (args.Length == 1 && args[0] == "--self-test-cache")
        {
            string key; long checkedAt;
            return LoadCache(DeviceId(), out key, out checkedAt) ? 0 : 2;
        }
        // Exit code 1 covers both a refused start, such as a cancelled prompt or a rejected saved
        // key, and any exception, which is shown in an error box first.
        try { return Authorize() ? 0 : 1; }
        catch (Exception ex) { MessageBox.Show(T("failed") + ex.Message, T("title"), MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
    }

    /// <summary>
    /// Returns the first value for key inside section, comparing both case-insensitively. It
    /// returns "" when the file is missing, the key is absent or reading fails. A line counts only
    /// if '=' is past its first character, and each section header resets the match, so repeated
    /// sections with the same name are all searched.
    /// </summary>
    static string ReadIni(string path, string section, string key)
    {
        if (!File.Exists(path)) return "";
        try {
            bool inSelected=false;
            foreach(string rawLine in File.ReadAllLines(path)) {
                // Trimming U+FEFF lets a section header on the first line still match when the
                // file starts with a byte-order mark.
                string line=rawLine.Trim().Trim('\uFEFF');
                if(line.StartsWith("[")) { inSelected=line.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase); continue; }
                int p=line.IndexOf('=');
                if(inSelected && p>0 && line.Substring(0,p).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return line.Substring(p+1).Trim();
            }
        } catch(IOException) { } catch(UnauthorizedAccessException) { }
        return "";
    }

    static void LoadLanguage()
    {
        // settings.ini sits in the same per-user folder as the license cache.
        string path = Path.Combine(Path.GetDirectoryName(CachePath), "settings.ini");
        string lang = ReadIni(path, "General", "Language");
        // The fallback is read only when settings.ini gave nothing. An unsupported value such as
        // "fr" there skips language.ini and leaves Portuguese.
        if (lang == "") lang = ReadIni(Path.Combine(AppDir, "language.ini"), "General", "Language");
        if (lang == "es" || lang == "en" || lang == "ru") Language = lang;
    }

    static string T(string key)
    {
        string[][] all = new string[][] {
            new string[] { "title", "SolbeLio Pro - ativação", "SolbeLio Pro - activación", "SolbeLio Pro - activation", "SolbeLio Pro - активация" },
            new string[] { "prompt", "Avaliação encerrada. Digite sua chave de licença.\nPara adquirir uma licença, acesse www.licensing-portal.example", "Prueba finalizada. Introduzca su clave de licencia.\nPara adquirir una licencia, visite www.licensing-portal.example", "Trial ended. Enter your license key.\nTo purchase a license, visit www.licensing-portal.example", "Пробный период завершён. Введите лицензионный ключ.\nДля покупки лицензии посетите www.licensing-portal.example" },
            new string[] { "newprompt", "Digite uma nova chave de licença:", "Introduzca una nueva clave de licencia:", "Enter a new license key:", "Введите новый лицензионный ключ:" },
            new string[] { "failed", "Ativação não concluída: ", "Activación no completada: ", "Activation failed: ", "Активация не завершена: " },
            new string[] { "config", "Configuração KeyAuth incompleta.", "Configuración KeyAuth incompleta.", "KeyAuth configuration is incomplete.", "Конфигурация KeyAuth неполная." },
            new string[] { "rejected", "Licença recusada: ", "Licencia rechazada: ", "License rejected: ", "Лицензия отклонена: " },
            new string[] { "savedrejected", "A licença salva foi recusada: ", "La licencia guardada fue rechazada: ", "Saved license was rejected: ", "Сохранённая лицензия отклонена: " },
            new string[] { "network", "Não foi possível conectar ao servidor de licenças usando a internet do computador. Verifique a conexão e o firewall para SolbeLioActivation.exe.", "No se pudo conectar al servidor de licencias. Compruebe la conexión y el firewall para SolbeLioActivation.exe.", "Could not connect to the license server. Check this computer's connection and firewall for SolbeLioActivation.exe.", "Не удалось подключиться к серверу лицензий. Проверьте соединение и брандмауэр для SolbeLioActivation.exe." }
        };
        // Column 1 is Portuguese and is the default, so Language "pt" or any other value selects
        // it.
        int col = Language == "es" ? 2 : (Language == "en" ? 3 : (Language == "ru" ? 4 : 1));
        foreach (string[] row in all) if (row[0] == key) return row[col];
        // An unknown key comes back unchanged, so a missing entry shows its key name rather than
        // failing.
        return key;
    }

    static string AskKey(string prompt)
    {
        using (Form form = new Form())
        using (Label label = new Label())
        using (TextBox box = new TextBox())
        using (Button ok = new Button())
        using (Button cancel = new Button())
        {
            form.Text = T("title"); form.Width = 500; form.Height = 205; form.FormBorderStyle = FormBorderStyle.FixedDialog; form.StartPosition = FormStartPosition.CenterScreen; form.MaximizeBox = false; form.MinimizeBox = false; form.TopMost = true;
            label.Text = prompt; label.Left = 16; label.Top = 14; label.Width = 458; label.Height = 54;
            box.Left = 16; box.Top = 76; box.Width = 458;
            ok.Text = "OK"; ok.Left = 308; ok.Top = 113; ok.Width = 76; ok.DialogResult = DialogResult.OK;
            cancel.Text = "Cancel"; cancel.Left = 392; cancel.Top = 113; cancel.Width = 82; cancel.DialogResult = DialogResult.Cancel;
            form.Controls.AddRange(new Control[] { label, box, ok, cancel }); form.AcceptButton = ok; form.CancelButton = cancel;
            // OK returns the trimmed text. Cancel, Escape or closing the window returns "", which
            // callers cannot tell apart from an empty entry.
            return form.ShowDialog() == DialogResult.OK ? box.Text.Trim() : "";
        }
    }

    static string DeviceId()
    {
        // Mono on Linux has no system directory; its volume is the root "/".
        string root = Environment.SystemDirectory == "" ? "/" : Path.GetPathRoot(Environment.SystemDirectory);
        uint serial, maxName, flags;
        if (!GetVolumeInformation(root, null, 0, out serial, out maxName, out flags, null, 0)) throw new InvalidOperationException("Could not identify this computer.");
        // The 32-bit serial is formatted as 8 hex digits and prefixed before hashing. The
        // uppercase hex of the SHA-256 digest, 64 characters, is both the cache binding and the
        // hwid sent to the server.
        using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("SolbeLioPro-v1|" + serial.ToString("X8")))).Replace("-", ""); }
    }

    static Dictionary<string, object> Request(Dictionary<string, string> fields)
    {
        try {
            // This setting applies to the whole process, not just this client.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
            using (System.Net.Http.FormUrlEncodedContent content = new System.Net.Http.FormUrlEncodedContent(fields)) {
                client.Timeout = TimeSpan.FromSeconds(20);
                // Blocks until the response arrives, and a stalled request is cancelled after 20
                // seconds.
                using (System.Net.Http.HttpResponseMessage response = client.PostAsync(Url, content).GetAwaiter().GetResult()) {
                    // A non-success HTTP status raises HttpRequestException and is reported like a
                    // connection failure.
                    response.EnsureSuccessStatusCode();
                    return Json.Deserialize<Dictionary<string, object>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                }
            }
        }
        catch(System.Net.Http.HttpRequestException ex) { throw new InvalidOperationException(T("network") + " " + ex.Message, ex); }
        catch(System.Threading.Tasks.TaskCanceledException ex) { throw new InvalidOperationException(T("network"), ex); }
    }
    /// <summary>
    /// A missing map, missing key or null value all read as "", which callers treat as absent.
    /// </summary>
    static string Get(Dictionary<string, object> data, string key) { object value; return data != null && data.TryGetValue(key, out value) && value != null ? value.ToString() : ""; }
    /// <summary>
    /// Only a JSON boolean true counts, so a string "true" or a missing field means failure.
    /// </summary>
    static bool Success(Dictionary<string, object> data) { object value; return data.TryGetValue("success", out value) && value is bool && (bool)value; }

    static bool LoadCache(string hwid, out string key, out long checkedAt)
    {
        // The out values are cleared first, but key can still be set when false is returned, such
        // as on a device mismatch. Callers must go by the return value.
        key = ""; checkedAt = 0;
        if (!File.Exists(CachePath)) return false;
        try {
            byte[] protectedData = File.ReadAllBytes(CachePath);
            // Data protected with CurrentUser scope decrypts only for the same Windows user, and
            // any failure here falls to the catch and yields false.
            byte[] clear = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
            var data = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(clear));
            key = Get(data, "key"); checkedAt = long.Parse(Get(data, "checked"));
            // A cache is usable only with a non-empty key, the same device id and a positive check
            // time.
            return key.Length > 0 && Get(data, "hwid").Equals(hwid, StringComparison.OrdinalIgnoreCase) && checkedAt > 0;
        }
        catch { return false; }
    }

    static void SaveCache(string key, string hwid, long checkedAt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
        // The check time is stored as a JSON number and read back through Get and long.Parse in
        // LoadCache.
        var data = new Dictionary<string, object>(); data.Add("key", key); data.Add("hwid", hwid); data.Add("checked", checkedAt);
        byte[] clear = Encoding.UTF8.GetBytes(Json.Serialize(data));
        byte[] protectedData = ProtectedData.Protect(clear, null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(CachePath, protectedData);
    }

    static bool Authorize()
    {
        string iniPath = Path.Combine(AppDir, "keyauth.ini");
        string app = ReadIni(iniPath, "KeyAuth", "Name");
        string owner = ReadIni(iniPath, "KeyAuth", "OwnerId");
        string ver = ReadIni(iniPath, "KeyAuth", "Version");
        // Name, OwnerId and Version are required; Url is optional.
        if (app == "" || owner == "" || ver == "") throw new InvalidOperationException(T("config"));
        // An empty Url keeps the built-in KeyAuth address.
        string url = ReadIni(iniPath, "KeyAuth", "Url"); if (url != "") Url = url;

        string hwid = DeviceId(), key; long checkedAt; bool cached = LoadCache(hwid, out key, out checkedAt);
        // The time is taken before any network call and becomes the new check time on success.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (CacheStillValid(cached, checkedAt, now)) return true;
        // A valid cache skips the prompt and the stale saved key is re-verified silently. Without
        // one, the user is asked, and an empty answer refuses the start.
        if (!cached) { key = AskKey(T("prompt")); if (key == "") return false; }

        var init = new Dictionary<string, string>();
        init.Add("type", "init"); init.Add("ver", ver); init.Add("name", app); init.Add("ownerid", owner);
        var initResult = Request(init);
        if (!Success(initResult)) throw new InvalidOperationException(Get(initResult, "message"));
        // The license request below needs this session id, so init must always come first.
        string sid = Get(initResult, "sessionid"); if (sid == "") throw new InvalidOperationException("KeyAuth session missing.");
        var result = License(key, sid, app, owner, hwid);
        // A saved key the server now refuses gives a warning and refusal rather than an error. The
        // old cache file is left in place.
        if (!Success(result) && cached)
        {
            MessageBox.Show(T("savedrejected") + Get(result, "message"), T("title"), MessageBoxButtons.OK, MessageBoxIcon.Warning); return false;
        }
        if (!Success(result)) throw new InvalidOperationException(T("rejected") + Get(result, "message"));
        // Success restarts the 72-hour window from now.
        SaveCache(key, hwid, now); return true;
    }

    static Dictionary<string, object> License(string key, string session, string name, string owner, string hwid)
    {
        var fields = new Dictionary<string, string>();
        fields.Add("type", "license"); fields.Add("key", key); fields.Add("sessionid", session); fields.Add("name", name); fields.Add("ownerid", owner); fields.Add("hwid", hwid);
        return Request(fields);
    }

    static bool CacheStillValid(bool cached, long checkedAt, long now)
    {
        // Example: checked at 1000 and now at 260199 gives 259199 seconds, which is still valid;
        // at 260200 it is not. A clock set earlier than checkedAt also forces a recheck.
        return cached && checkedAt > 0L && now >= checkedAt && (now - checkedAt) < RecheckSeconds;
    }
}
