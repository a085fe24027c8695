/*
 * Drives the installer window in-process through its folder box, space line, folder dialog and
 * install button, and launches the installer under mono to check its log. Downloads come from a
 * local HTTP listener that serves the setup program copied beside the tests, and waits pump the
 * message loop until a condition holds or 30 seconds pass. Each test gets a fresh window that is
 * shown in the constructor and disposed afterwards.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MelsaNo.Installer;
using MelsaNo.Localization;
using Xunit;

namespace MelsaNo.Tests;

public class InstallWindowTests : IDisposable
{
    /// <summary>
    /// The tests read the same embedded strings.csv that the installer assembly carries, so their
    /// expected texts match what the window shows.
    /// </summary>
    static readonly LocalizationTable Strings = LocalizationTable.Parse(new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("strings.csv")).ReadToEnd());
    readonly InstallWindow _window = new(Strings, "en");
    public InstallWindowTests() => _window.Show();
    public void Dispose() => _window.Dispose();

    Control Box => _window.Controls[0];
    TextBox Folder => Box.Controls.OfType<TextBox>().Single();
    Button Change => Box.Controls.OfType<Button>().First();
    Button Install => Box.Controls.OfType<Button>().Last();
    Label Space => (Label)Box.Controls[4];
    Label Status => (Label)Box.Controls[6];

    /// <summary>
    /// Application.DoEvents lets queued UI work, such as a download finishing, reach the window
    /// while the test thread waits.
    /// </summary>
    static void Pump(Func<bool> done)
    {
        for (DateTime end = DateTime.Now.AddSeconds(30); !done() && DateTime.Now < end; Thread.Sleep(10))
            Application.DoEvents();
    }

    static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void Start_logs_the_language_and_shows_every_text()
    {
        string temp = TempFolder();
        ProcessStartInfo start = new("mono", "MelsaNo-Install.exe") { UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory };
        // On Unix, Path.GetTempPath follows TMPDIR, so the child's log lands in this fresh folder;
        // LANG nl_NL sets its system language to nl.
        start.EnvironmentVariables["TMPDIR"] = temp;
        start.EnvironmentVariables["LANG"] = "nl_NL.UTF-8";
        using Process process = Process.Start(start);
        string log = Path.Combine(temp, "MelsaNo-Install.log");
        Pump(() => File.Exists(log) && File.ReadAllText(log).Contains("window made"));
        process.Kill();
        // Both lines must appear in this order, showing that the language came from LANG before
        // the window was built.
        Assert.Contains("strings ok, language nl\nwindow made", File.ReadAllText(log));

        // A text still starting with "installer." would be a raw key that never resolved to a
        // string.
        Assert.All(Box.Controls.Cast<Control>(), c => Assert.DoesNotContain("installer.", c.Text));
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelsaNo"), Folder.Text);
    }

    [Fact]
    public void Space_line_follows_the_folder_and_an_empty_box_stands_for_the_default()
    {
        // Free bytes on "/" are divided by 2^30 to give GB with one decimal, e.g. 53687091200
        // bytes gives "50.0".
        string expected = Strings.Get("en", "installer.space", (new DriveInfo("/").AvailableFreeSpace / 1073741824.0).ToString("0.0"), "3.0");
        foreach (string folder in new[] { TempFolder(), "" })
        {
            // Clearing the line first proves that setting the folder text is what rewrites it.
            Space.Text = "";
            Folder.Text = folder;
            Assert.Equal(expected, Space.Text);
        }
    }

    [Fact]
    public void Change_puts_the_chosen_folder_and_MelsaNo_in_the_box()
    {
        // Change opens a modal dialog whose own loop blocks PerformClick, so this timer, ticking
        // inside that loop, picks the first child of the first root node and accepts.
        System.Windows.Forms.Timer timer = new() { Interval = 500, Enabled = true };
        timer.Tick += (_, _) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().First(f => f != _window);
            TreeView tree = dialog.Controls.OfType<TreeView>().Single();
            tree.SelectedNode = tree.Nodes[0].Nodes[0];
            dialog.AcceptButton.PerformClick();
        };
        Change.PerformClick();
        // The dialog has closed by now, and disposing the timer stops further ticks.
        timer.Dispose();
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "MelsaNo"), Folder.Text);
    }

    [Fact]
    public void Install_into_a_folder_that_cannot_be_written_starts_nothing()
    {
        // /proc cannot be written to, so the install must stop before any download.
        Folder.Text = "/proc/melsano";
        Install.PerformClick();
        Assert.Equal(Strings.Get("en", "installer.no_write"), Status.Text);
        Assert.True(Install.Enabled);
    }

    /// <summary>Serves the stand-in setup at /win-Setup.exe on 127.0.0.1; any other path is 404.</summary>
    static HttpListener Serve(out string root)
    {
        // Port 0 lets the system pick a free port, which is released so HttpListener can bind it.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        root = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        HttpListener server = new();
        server.Prefixes.Add(root);
        server.Start();
        byte[] setup = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "win-Setup.exe"));
        Task.Run(() =>
        {
            while (true)
            {
                HttpListenerContext context = server.GetContext();
                // Only this exact path gets the setup bytes.
                if (context.Request.Url.AbsolutePath == "/win-Setup.exe") context.Response.OutputStream.Write(setup, 0, setup.Length);
                else context.Response.StatusCode = 404;
                context.Response.Close();
            }
        });
        return server;
    }

    [Fact]
    public void Install_falls_back_to_the_second_address_and_runs_the_setup()
    {
        using HttpListener server = Serve(out string root);
        Environment.SetEnvironmentVariable("MELSANO_SETUP_URL", root + "missing.exe");
        Environment.SetEnvironmentVariable("MELSANO_FALLBACK_URL", root + "win-Setup.exe");
        // The space in "My Games" checks that the folder reaches the setup as one argument, since
        // it exits non-zero unless it gets exactly two.
        string folder = Path.Combine(TempFolder(), "My Games"), installed = Path.Combine(folder, "MelsaNo", "installed.txt");
        Folder.Text = folder;
        Install.PerformClick();
        // Success means the window closed itself and the setup wrote installed.txt.
        Pump(() => _window.IsDisposed && File.Exists(installed));
        Assert.True(_window.IsDisposed);
        Assert.Equal("--installto " + Path.Combine(folder, "MelsaNo"), File.ReadAllText(installed));
    }

    [Fact]
    public void Install_fails_when_both_addresses_fail_and_enables_the_window_again()
    {
        using HttpListener server = Serve(out string root);
        Environment.SetEnvironmentVariable("MELSANO_SETUP_URL", root + "missing.exe");
        Environment.SetEnvironmentVariable("MELSANO_FALLBACK_URL", root + "gone.exe");
        Folder.Text = TempFolder();
        Install.PerformClick();
        // Install being enabled again marks the end of the failed attempt.
        Pump(() => Install.Enabled);
        Assert.Equal(Strings.Get("en", "installer.failed"), Status.Text);
        Assert.False(Box.Controls.OfType<ProgressBar>().Single().Visible);
        Assert.True(Change.Enabled && Folder.Enabled);
    }
}
