/*
 * Drives SetupForm through its text boxes and buttons, then checks the captions it shows, the
 * appsettings.json it writes and what sc.exe reports afterwards. The constructor runs before each
 * test: it puts the stubs folder first on PATH, sets SC_STATE_DIR and copies fresh
 * appsettings.json and FenriLor.exe into the output folder. The helpers find controls by type and
 * order. The first three text boxes are key, host and port, the fourth is the log, and the last
 * label is the status. Click closes dialogs with a timer and pumps messages until the progress bar
 * hides.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Xunit;

// Every test writes appsettings.json and FenriLor.exe in the one output folder that SetupForm reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenriLor.Setup.Tests;

public class SetupFormTests
{
    /// <summary>
    /// CallerFilePath gives the source file's compile-time path, so the repo root is the parent of
    /// this file's folder wherever the tests run.
    /// </summary>
    private static readonly string RepoDir = RepoRoot();
    private static readonly string StubsDir = Path.Combine(RepoDir, "stubs");
    private static readonly string SettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    private static readonly string AgentPath = Path.Combine(AppContext.BaseDirectory, "FenriLor.exe");
    /// <summary>
    /// This is read once, before any constructor has prepended stubs, so each constructor rebuilds
    /// PATH from it and PATH does not grow test by test.
    /// </summary>
    private static readonly string PathWithoutStubs = Environment.GetEnvironmentVariable("PATH") ?? "";

    public SetupFormTests()
    {
        Environment.SetEnvironmentVariable("PATH", StubsDir + Path.PathSeparator + PathWithoutStubs);
        Environment.SetEnvironmentVariable("SC_STATE_DIR", Path.Combine(Path.GetTempPath(), "setup-tests-sc"));
        // Overwriting restores the shipped settings after a test that rewrote them.
        File.Copy(Path.Combine(RepoDir, "src", "appsettings.json"), SettingsPath, true);
        // Restores the agent file that Install_RefusesMissingInput deletes.
        File.Copy(Path.Combine(StubsDir, "FenriLor.exe"), AgentPath, true);
    }

    [Fact]
    public void Open_ShowsTheSettings_ButNotThePlaceholderKey()
    {
        using (var form = Open())
        {
            // The shipped file's key shows as an empty box.
            Assert.Equal(new[] { "", "localhost", "1433" }, Fields(form));
        }

        File.WriteAllText(SettingsPath, """{ "ApiKey": "key-1", "TargetHost": "db.local", "TargetPort": "1500" }""");
        using (var form = Open())
        {
            Assert.Equal(new[] { "key-1", "db.local", "1500" }, Fields(form));
        }
    }

    [Fact]
    public void Install_WritesTheSettings_AndStartsTheService()
    {
        File.WriteAllText(SettingsPath, """{ "ApiKey": "old", "TargetHost": "old", "TargetPort": "1", "Logging": "kept" }""");
        using var form = Open();
        // The test expects "01433" to be saved as "1433" and the unrelated Logging key to survive.
        SetFields(form, "key-1", "db.local", "01433");

        Assert.Equal(new[] { "Kurulum tamamlandi" }, Click(form, "Kur"));

        var settings = JsonNode.Parse(File.ReadAllText(SettingsPath))!;
        Assert.Equal("key-1", settings["ApiKey"]!.GetValue<string>());
        Assert.Equal("db.local", settings["TargetHost"]!.GetValue<string>());
        Assert.Equal("1433", settings["TargetPort"]!.GetValue<string>());
        Assert.Equal("kept", settings["Logging"]!.GetValue<string>());
        Assert.Equal("Kurulum tamamlandi.", Status(form));
        // Sc runs the sc.exe found first on PATH, the stubs folder here, and state 4 means
        // running.
        Assert.Contains("4  RUNNING", Sc("query FenriLor"));
    }

    [Fact]
    public void Install_RefusesMissingInput_AndWritesNothing()
    {
        var shipped = File.ReadAllText(SettingsPath);
        using var form = Open();

        SetFields(form, "", "localhost", "1433");
        Assert.Equal(new[] { "Eksik bilgi" }, Click(form, "Kur"));

        // 65536 is one past the largest port, 65535, and counts as missing input.
        SetFields(form, "key-1", "localhost", "65536");
        Assert.Equal(new[] { "Eksik bilgi" }, Click(form, "Kur"));

        // With valid input but no agent file, the failure caption is "Hata" rather than "Eksik
        // bilgi".
        File.Delete(AgentPath);
        SetFields(form, "key-1", "localhost", "1433");
        Assert.Equal(new[] { "Hata" }, Click(form, "Kur"));

        // None of the three refused attempts may touch the settings file.
        Assert.Equal(shipped, File.ReadAllText(SettingsPath));
    }

    [Fact]
    public void Install_ReportsFailure_WhenScCannotStart()
    {
        // Without the stubs, sc.exe is looked up on the plain PATH, and this test expects that
        // start to fail.
        Environment.SetEnvironmentVariable("PATH", PathWithoutStubs);
        using var form = Open();
        SetFields(form, "key-1", "localhost", "1433");

        Assert.Equal(new[] { "Hata" }, Click(form, "Kur"));

        Assert.Equal("Kurulum basarisiz oldu.", Status(form));
        Assert.Contains(LogLines(form), line => line.StartsWith("HATA:"));
    }

    [Fact]
    public void Close_ClosesTheForm()
    {
        using var form = Open();

        Click(form, "Kapat");

        Assert.True(form.IsDisposed);
    }

    private static SetupForm Open()
    {
        // Application.Run gives the program's UI thread this context; the await in Install
        // returns through it.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new SetupForm();
        form.Show();
        return form;
    }

    /// <summary>
    /// The order of form.Controls decides which box is key, host, port and log.
    /// </summary>
    private static List<TextBox> Boxes(SetupForm form) => form.Controls.OfType<TextBox>().ToList();

    private static string[] Fields(SetupForm form) => Boxes(form).Take(3).Select(box => box.Text).ToArray();

    private static void SetFields(SetupForm form, string apiKey, string host, string port)
    {
        var boxes = Boxes(form);
        boxes[0].Text = apiKey;
        boxes[1].Text = host;
        boxes[2].Text = port;
    }

    private static string Status(SetupForm form) => form.Controls.OfType<Label>().Last().Text;

    private static string[] LogLines(SetupForm form) => Boxes(form)[3].Lines;

    /// <summary>
    /// Clicks the button and closes each message box the form shows, returning their captions;
    /// under Mono a message box is a Form whose Text is its caption.
    /// </summary>
    private static List<string> Click(SetupForm form, string buttonText)
    {
        var captions = new List<string>();
        // A Forms timer ticks on the UI thread only while messages pump, so it ticks inside a
        // modal message box's loop and inside the DoEvents loop below.
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) =>
        {
            // The open forms are copied first because closing a dialog changes
            // Application.OpenForms.
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(open => open != form).ToList())
            {
                captions.Add(dialog.Text);
                dialog.Close();
            }
        };
        closer.Start();

        form.Controls.OfType<Button>().Single(button => button.Text == buttonText).PerformClick();

        // Install goes on after the click returns; the progress bar hides when it has ended.
        var progressBar = form.IsDisposed ? null : form.Controls.OfType<ProgressBar>().Single();
        var deadline = DateTime.Now.AddSeconds(60);
        // The wait ends when the bar hides or after 60 seconds, whichever comes first.
        while (progressBar is { Visible: true } && DateTime.Now < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return captions;
    }

    private static string Sc(string arguments)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        })!;
        // All output is read before WaitForExit, which returns once the stream has closed.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    private static string RepoRoot([CallerFilePath] string thisFile = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(thisFile)!, ".."));
}
