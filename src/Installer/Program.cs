/*
 * Runs a small Windows Forms installer: Main sets up crash logging, loads the embedded string
 * table, picks a display language and shows InstallWindow. The window gathers a target folder,
 * shows free disk space and checks that the folder can be written to. Pressing install calls
 * DownloadSetupAsync, which streams the setup program to the temp folder while reporting percent
 * progress back to the window. RunSetup then starts that program with the chosen folder, and the
 * window closes shortly afterwards without waiting for it to finish.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using MelsaNo.Localization;

namespace MelsaNo.Installer;

/// <summary>
/// The entry point of MelsaNo-Install.exe.  It downloads the x86 setup
/// and runs it with --installto <folder>, which installs the client there.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Both addresses are read from the environment each time they are used, so an environment
    /// variable overrides the built-in address.
    /// </summary>
    static string SetupUrl => Environment.GetEnvironmentVariable("MELSANO_SETUP_URL") ?? "https://dl.game-vendor.example/win-Setup.exe";
    static string FallbackUrl => Environment.GetEnvironmentVariable("MELSANO_FALLBACK_URL") ?? "https://updates.game-vendor.example/win-Setup.exe";
    /// <summary>
    /// 3 GiB, that is 3,221,225,472 bytes, which is both the free-space threshold and the "needed"
    /// figure shown to the user.
    /// </summary>
    public const long NeededBytes = 3L * 1024 * 1024 * 1024;

    [STAThread]
    static void Main()
    {
        string log = Path.Combine(Path.GetTempPath(), "MelsaNo-Install.log");
        // Both handlers are registered before anything else runs, so a failure while loading
        // resources or building the window still ends up in the log.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => File.AppendAllText(log, e.ExceptionObject + "\n");
        Application.ThreadException += (_, e) => File.AppendAllText(log, e.Exception + "\n");
        // WriteAllText replaces the previous run's log, and every later line appends to it.
        File.WriteAllText(log, DateTime.Now + " start\n");
        ApplicationConfiguration.Initialize();
        using Stream stream = typeof(Program).Assembly.GetManifestResourceStream("strings.csv");
        // Parse throws FormatException if the CSV lacks a "key" header row, has a duplicate key or
        // has a row with the wrong column count.
        LocalizationTable strings = LocalizationTable.Parse(new StreamReader(stream).ReadToEnd());
        // An empty preferred language is never supported, so the system UI language is used when
        // it is in the table's list, and English otherwise.
        string language = LocalizationTable.Resolve("", System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        File.AppendAllText(log, "strings ok, language " + language + "\n");
        InstallWindow window = new(strings, language);
        File.AppendAllText(log, "window made\n");
        Application.Run(window);
    }

    /// <summary>
    /// Downloads the x86 setup.  An HTTP error from the first address is
    /// caught and the fallback address used.
    /// </summary>
    public static async Task<string> DownloadSetupAsync(IProgress<int> progress, CancellationToken cancel)
    {
        string file = Path.Combine(Path.GetTempPath(), "MelsaNo-win-Setup.exe");
        using HttpClient client = new() { Timeout = TimeSpan.FromMinutes(30) };
        foreach (string url in new[] { SetupUrl, FallbackUrl })
        try
        {
            using HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
            // When the server sends no length, total stays 0 and no progress is reported, although
            // the download still completes.
            long total = response.Content.Headers.ContentLength ?? 0;
            using Stream input = await response.Content.ReadAsStreamAsync();
            using FileStream output = File.Create(file);
            byte[] buffer = new byte[1 << 16];
            long done = 0;
            int read;
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel)) > 0)
            {
                await output.WriteAsync(buffer, 0, read, cancel);
                done += read;
                // Worked example: 32 MiB done of 128 MiB gives 3,355,443,200 / 134,217,728 = 25
                // percent.
                if (total > 0) progress.Report((int)(done * 100 / total));
            }
            return file;
        }
        catch (HttpRequestException) when (url == SetupUrl)
        {
            // try the fallback address
        }
        // Reached only when the catch also swallowed an error for the last address, which happens
        // when both addresses are equal.
        throw new InvalidOperationException("download");
    }

    /// <summary>Starts the setup with --installto and the target folder.</summary>
    public static void RunSetup(string setup, string folder)
    {
        // The folder is wrapped in quotes so that paths with spaces stay one argument. The process
        // is started but not awaited.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup, "--installto \"" + folder + "\"") { UseShellExecute = false });
    }
}

/// <summary>
/// The install window: title art, a dark panel, flat buttons.
/// </summary>
internal sealed class InstallWindow : Form
{
    readonly LocalizationTable _strings;
    readonly string _language;
    readonly TextBox _folder;
    readonly Label _space;
    readonly Label _status;
    readonly Button _change;
    readonly Button _install;
    readonly ProgressBar _progress;

    public InstallWindow(LocalizationTable strings, string language)
    {
        _strings = strings;
        _language = language;
        Text = "MelsaNo";
        Icon = new Icon(typeof(Program).Assembly.GetManifestResourceStream("melsano.ico"));
        FormBorderStyle = FormBorderStyle.FixedSingle;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 360);
        BackColor = Color.FromArgb(26, 11, 46);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);

        BackgroundImage = Image.FromStream(typeof(Program).Assembly.GetManifestResourceStream("bg.png"));
        BackgroundImageLayout = ImageLayout.Zoom;

        Panel box = new() { Bounds = new Rectangle(24, 120, 592, 220), BackColor = Color.FromArgb(225, 26, 18, 40) };
        Label title = new() { Text = T("installer.title"), Font = new Font("Segoe UI", 14, FontStyle.Bold), ForeColor = Color.FromArgb(255, 200, 74), Bounds = new Rectangle(16, 10, 560, 30), BackColor = Color.Transparent };
        Label where = new() { Text = T("installer.where"), Bounds = new Rectangle(16, 46, 560, 22), BackColor = Color.Transparent };
        // The default folder is LocalApplicationData\MelsaNo, and Target derives the real install
        // path from this text.
        _folder = new TextBox { Bounds = new Rectangle(16, 72, 440, 26), Text = DefaultFolder(), BackColor = Color.FromArgb(40, 30, 60), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        _change = new Button { Text = T("installer.change"), Bounds = new Rectangle(464, 68, 112, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(60, 50, 90), TextAlign = ContentAlignment.MiddleCenter, Padding = Padding.Empty };
        _space = new Label { Bounds = new Rectangle(16, 106, 560, 22), BackColor = Color.Transparent };
        _progress = new ProgressBar { Bounds = new Rectangle(16, 136, 560, 14), Visible = false };
        _status = new Label { Bounds = new Rectangle(16, 154, 400, 44), BackColor = Color.Transparent, ForeColor = Color.FromArgb(255, 176, 92) };
        _install = new Button { Text = T("installer.install"), Bounds = new Rectangle(424, 160, 152, 44), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(240, 110, 40), Font = new Font("Segoe UI", 12, FontStyle.Bold) };

        box.Controls.AddRange([title, where, _folder, _change, _space, _progress, _status, _install]);
        Controls.Add(box);
        _change.Click += (_, _) => ChooseFolder();
        // Free space is recomputed on every keystroke, because the drive may change as the path is
        // edited.
        _folder.TextChanged += (_, _) => ShowSpace();
        // InstallAsync catches its own exceptions, so this async event handler does not surface a
        // failed download.
        _install.Click += async (_, _) => await InstallAsync();
        ActiveControl = _install;
        ShowSpace();

        // Deferring the call until Load has finished lets the window be shown and activated
        // through user32 once its handle exists.
        Load += (_, _) => BeginInvoke(new Action(() => { ShowWindow(Handle, 1); Activate(); }));
    }

    static string DefaultFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaNo");
    }

    string Target()
    {
        // Trailing slashes are stripped so that "D:\Games\" and "D:\Games" both become
        // "D:\Games\MelsaNo". "D:\Games\melsano" is kept as it is, because the last segment is
        // compared without regard to case.
        string folder = _folder.Text.Trim().TrimEnd('\\', '/');
        if (folder.Length == 0) return DefaultFolder();
        return Path.GetFileName(folder).Equals("MelsaNo", StringComparison.OrdinalIgnoreCase) ? folder : Path.Combine(folder, "MelsaNo");
    }

    void ChooseFolder()
    {
        using FolderBrowserDialog dialog = new() { Description = T("installer.where"), ShowNewFolderButton = true };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            _folder.Text = Path.Combine(dialog.SelectedPath, "MelsaNo");
    }

    long FreeBytes()
    {
        try
        {
            string root = Path.GetPathRoot(Path.GetFullPath(Target()));
            // -1 means the space is unknown, for example with invalid path text or a drive that
            // cannot be queried. Callers treat unknown as enough space.
            return string.IsNullOrEmpty(root) ? -1 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch { return -1; }
    }

    /// <summary>
    /// Divides by 2^30, so 3,221,225,472 bytes shows as "3.0".
    /// </summary>
    static string Gb(long bytes) => (bytes / 1073741824.0).ToString("0.0");

    void ShowSpace()
    {
        long free = FreeBytes();
        _space.Text = free < 0 ? "" : T("installer.space", Gb(free), Gb(Program.NeededBytes));
        // The text turns red only when the space is known and below the threshold, and stays green
        // when it is unknown.
        _space.ForeColor = free >= 0 && free < Program.NeededBytes ? Color.FromArgb(255, 110, 90) : Color.FromArgb(150, 230, 150);
    }

    /// <summary>The folder is writable if a file can be created in it.</summary>
    bool Writable(string folder)
    {
        try
        {
            // The folder is created as part of the check and remains in place whether the probe
            // succeeds or not.
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, ".write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    async Task InstallAsync()
    {
        string folder = Target();
        long free = FreeBytes();
        if (free >= 0 && free < Program.NeededBytes)
        {
            _status.Text = T("installer.no_space", Gb(Program.NeededBytes), Gb(free));
            return;
        }
        if (!Writable(folder))
        {
            _status.Text = T("installer.no_write");
            return;
        }

        // The inputs are disabled only after both checks pass, so a failed check leaves the form
        // editable with the reason shown in the status text.
        _install.Enabled = _change.Enabled = _folder.Enabled = false;
        _status.ForeColor = Color.White;
        _status.Text = T("installer.downloading");
        _progress.Visible = true;
        try
        {
            // Progress<int> is created on the UI thread, so its callbacks run there and may set
            // the bar directly. The value is clamped to the bar's 0 to 100 range.
            string setup = await Program.DownloadSetupAsync(new Progress<int>(p => _progress.Value = Math.Max(0, Math.Min(p, 100))), CancellationToken.None);
            _status.Text = T("installer.installing");
            Program.RunSetup(setup, folder);
            // The short pause keeps the "installing" text visible before the window closes, while
            // the setup keeps running on its own.
            await Task.Delay(1500);
            Close();
        }
        catch
        {
            _progress.Visible = false;
            _status.ForeColor = Color.FromArgb(255, 176, 92);
            _status.Text = T("installer.failed");
            // Any exception re-enables the inputs so that the user can change the folder and try
            // again.
            _install.Enabled = _change.Enabled = _folder.Enabled = true;
        }
    }

    /// <summary>
    /// Looks the key up in the chosen language, then English, then falls back to the key itself,
    /// and fills in any arguments with the invariant culture.
    /// </summary>
    string T(string key, params object[] args) => _strings.Get(_language, key, args);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
}
