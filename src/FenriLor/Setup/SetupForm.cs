/*
 * Windows Forms dialog that registers FenriLor.exe, found in its own folder, as an auto-start
 * Windows service. The constructor builds the controls, fills them from appsettings.json and
 * disables the install button when the process is not elevated. A click validates the input, then
 * RunInstall runs on a worker thread: it rewrites appsettings.json, stops and deletes any existing
 * service through sc.exe, recreates and configures it, starts it and polls for RUNNING. Log brings
 * worker-thread messages back to the UI thread, and SetBusy locks the inputs and closing for the
 * whole run.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenriLor.Setup;

public class SetupForm : Form
{
    /// <summary>
    /// Every sc.exe call targets this one name, so a new install replaces the previous service of
    /// the same name.
    /// </summary>
    private const string ServiceName = "FenriLor";
    /// <summary>
    /// An ApiKey with this value counts as unset, so LoadExistingSettings leaves the box empty
    /// instead of showing it.
    /// </summary>
    private const string PlaceholderApiKey = "ADMIN_PANELINDEN_ALINAN_APIKEY";

    /// <summary>
    /// BaseDirectory is the folder of the running setup executable, so the agent executable and its
    /// settings file must sit beside it.
    /// </summary>
    private readonly string _exeDir = AppContext.BaseDirectory;
    private string AgentExePath => Path.Combine(_exeDir, "FenriLor.exe");
    private string AppSettingsPath => Path.Combine(_exeDir, "appsettings.json");

    private readonly TextBox _apiKeyBox = new();
    private readonly TextBox _hostBox = new();
    private readonly TextBox _portBox = new();
    private readonly TextBox _logBox = new();
    private readonly Button _installButton = new();
    private readonly Button _closeButton = new();
    private readonly ProgressBar _progressBar = new();
    private readonly Label _statusLabel = new();

    public SetupForm()
    {
        Text = "FenriLor Kurulumu";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 470);
        Font = new Font("Segoe UI", 9F);

        // Layout runs first so the boxes hold "localhost" and "1433" before saved values overwrite
        // them, and CheckElevation runs last so its warning replaces "Hazir.".
        BuildLayout();
        LoadExistingSettings();
        CheckElevation();
    }

    private void BuildLayout()
    {
        var title = new Label
        {
            Text = "FenriLor Kurulumu",
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            AutoSize = false,
            Size = new Size(420, 30),
            Location = new Point(20, 16)
        };
        var subtitle = new Label
        {
            Text = "LogoRapor bulut uygulamasi icin yerel SQL Server tunel servisini kurar.",
            AutoSize = false,
            Size = new Size(420, 20),
            Location = new Point(20, 48),
            ForeColor = Color.DimGray
        };

        var apiKeyLabel = MakeLabel("API Anahtari (LogoRaporApp Admin panel > Agent'lar):", 84);
        _apiKeyBox.Location = new Point(20, 104);
        _apiKeyBox.Size = new Size(420, 24);

        var hostLabel = MakeLabel("SQL Server Adresi:", 136);
        _hostBox.Location = new Point(20, 156);
        _hostBox.Size = new Size(200, 24);
        _hostBox.Text = "localhost";

        var portLabel = MakeLabel("SQL Server Portu:", 136, 240);
        _portBox.Location = new Point(240, 156);
        _portBox.Size = new Size(200, 24);
        _portBox.Text = "1433";

        _installButton.Text = "Kur";
        _installButton.Size = new Size(120, 34);
        _installButton.Location = new Point(20, 196);
        _installButton.Click += InstallButton_Click;

        _progressBar.Location = new Point(150, 204);
        _progressBar.Size = new Size(290, 18);
        _progressBar.Style = ProgressBarStyle.Marquee;
        // A speed of 0 keeps the marquee still while it is hidden, and SetBusy sets 30 to animate
        // it.
        _progressBar.MarqueeAnimationSpeed = 0;
        _progressBar.Visible = false;

        _statusLabel.Location = new Point(20, 240);
        _statusLabel.Size = new Size(420, 20);
        _statusLabel.Text = "Hazir.";

        _logBox.Location = new Point(20, 264);
        _logBox.Size = new Size(420, 150);
        _logBox.Multiline = true;
        _logBox.ReadOnly = true;
        _logBox.ScrollBars = ScrollBars.Vertical;
        _logBox.Font = new Font("Consolas", 8.5F);
        _logBox.BackColor = Color.White;

        _closeButton.Text = "Kapat";
        _closeButton.Size = new Size(100, 30);
        _closeButton.Location = new Point(340, 428);
        _closeButton.Click += (_, _) => Close();
        // Closing mid-install would end the process between deleting the old service and creating
        // the new one, so the form stays open while SetBusy has Kapat disabled.
        FormClosing += (_, e) => e.Cancel |= !_closeButton.Enabled;

        Controls.AddRange(new Control[]
        {
            title, subtitle, apiKeyLabel, _apiKeyBox, hostLabel, _hostBox, portLabel, _portBox,
            _installButton, _progressBar, _statusLabel, _logBox, _closeButton
        });

        // Enter starts the install and Esc closes the form.
        AcceptButton = _installButton;
        CancelButton = _closeButton;
    }

    /// <summary>
    /// The default x of 20 matches the left edge of the boxes, and the port label passes 240 to sit
    /// above _portBox.
    /// </summary>
    private static Label MakeLabel(string text, int y, int x = 20) => new()
    {
        Text = text,
        Location = new Point(x, y),
        AutoSize = true
    };

    private void LoadExistingSettings()
    {
        // A missing file only logs here, but an install attempt still fails because
        // UpdateAppSettings reads the same path and the error reaches the click handler's catch.
        if (!File.Exists(AppSettingsPath))
        {
            Log($"Uyari: appsettings.json bulunamadi ({AppSettingsPath}).");
            return;
        }

        try
        {
            var node = JsonNode.Parse(File.ReadAllText(AppSettingsPath));
            // GetValue<string> throws when a value is not a JSON string; for example,
            // "TargetPort": 1433 stored as a number lands in the catch, and the keys after it are
            // not read.
            var apiKey = node?["ApiKey"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(apiKey) && apiKey != PlaceholderApiKey)
                _apiKeyBox.Text = apiKey;
            var targetHost = node?["TargetHost"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(targetHost))
                _hostBox.Text = targetHost;
            var targetPort = node?["TargetPort"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(targetPort))
                _portBox.Text = targetPort;
        }
        catch (Exception ex)
        {
            Log($"appsettings.json okunamadi: {ex.Message}");
        }

        // This check only runs when appsettings.json exists, because a missing settings file
        // returns early.
        if (!File.Exists(AgentExePath))
            Log($"Uyari: FenriLor.exe bu klasorde bulunamadi ({AgentExePath}). Setup.exe'yi zip'ten cikardiginiz klasorde, FenriLor.exe ile ayni yerde calistirin.");
    }

    /// <summary>
    /// This checks the current token for the Administrator role. Nothing re-enables the button
    /// afterwards, so an unelevated run cannot install.
    /// </summary>
    private void CheckElevation()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        if (principal.IsInRole(WindowsBuiltInRole.Administrator))
            return;

        _statusLabel.Text = "Yonetici izni gerekiyor - Setup.exe'yi sag tiklayip 'Yonetici olarak calistir' secin.";
        _statusLabel.ForeColor = Color.Firebrick;
        _installButton.Enabled = false;
    }

    /// <summary>
    /// This handler is async void, so the catch below is the only place where RunInstall failures
    /// are handled.
    /// </summary>
    private async void InstallButton_Click(object? sender, EventArgs e)
    {
        var apiKey = _apiKeyBox.Text.Trim();
        var host = _hostBox.Text.Trim();
        var port = _portBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            MessageBox.Show(this, "API Anahtari bos birakilamaz.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A blank host falls back to localhost, while a blank API key stops the install.
        if (string.IsNullOrWhiteSpace(host))
            host = "localhost";
        // "1433" passes this check; "0", "70000" and "abc" show the warning and stop.
        if (!int.TryParse(port, out var portNum) || portNum <= 0 || portNum > 65535)
        {
            MessageBox.Show(this, "SQL Server portu gecerli bir sayi olmali (ornek: 1433).", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!File.Exists(AgentExePath))
        {
            Log($"HATA: FenriLor.exe bulunamadi ({AgentExePath}).");
            MessageBox.Show(this, "FenriLor.exe bulunamadi. Setup.exe'yi FenriLor.exe ile ayni klasorde calistirin.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        SetBusy(true);
        try
        {
            // The port is written in its parsed form, so a typed "01433" is saved as "1433".
            var portStr = portNum.ToString();
            // The sc.exe calls and sleeps run on the thread pool so the window keeps painting
            // while they run.
            await Task.Run(() => RunInstall(apiKey, host, portStr));
            // After the await, code resumes on the UI thread, so the controls are changed directly
            // here.
            _statusLabel.ForeColor = Color.SeaGreen;
            _statusLabel.Text = "Kurulum tamamlandi.";
            // SetBusy(false) in finally re-enables this button, so the install can be run again.
            _installButton.Text = "Kuruldu ✓";
            MessageBox.Show(this, "FenriLor servisi basariyla kuruldu ve baslatildi.", "Kurulum tamamlandi", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            _statusLabel.ForeColor = Color.Firebrick;
            _statusLabel.Text = "Kurulum basarisiz oldu.";
            Log($"HATA: {ex.Message}");
            MessageBox.Show(this, $"Kurulum sirasinda bir hata olustu:\n{ex.Message}", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void RunInstall(string apiKey, string host, string port)
    {
        // Settings are written before the service is recreated, so the started service reads the
        // new values.
        Log("appsettings.json guncelleniyor...");
        UpdateAppSettings(apiKey, host, port);
        Log("appsettings.json guncellendi.");

        Log("Mevcut servis kontrol ediliyor...");
        // The results of stop and delete are ignored because both fail when no service exists yet.
        // The pauses give the old service time to stop and be removed before create reuses the
        // name.
        RunSc("stop", ServiceName);
        Thread.Sleep(1500);
        RunSc("delete", ServiceName);
        Thread.Sleep(1000);

        Log("Servis olusturuluyor...");
        // sc.exe expects each option name to end with "=" and its value as a separate argument, so
        // "binPath=" and the path are passed as two arguments.
        var create = RunSc("create", ServiceName, "binPath=", AgentExePath, "start=", "auto", "DisplayName=", "FenriLor (LogoRapor)");
        LogOutput(create.output);
        // Only the create and start results are checked; description and failure settings are
        // best-effort.
        if (create.exitCode != 0)
            throw new InvalidOperationException($"Servis olusturulamadi (sc create, kod {create.exitCode}).");

        RunSc("description", ServiceName, "LogoRapor bulut uygulamasi icin yerel SQL Server tunel agent'i.");
        // The failure count resets after 86400 seconds, and each of the three actions restarts the
        // service after 5000 ms.
        RunSc("failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/5000/restart/5000");

        Log("Servis baslatiliyor...");
        var start = RunSc("start", ServiceName);
        LogOutput(start.output);
        if (start.exitCode != 0)
            throw new InvalidOperationException($"Servis baslatilamadi (sc start, kod {start.exitCode}).");

        // This polls up to 10 times with 500 ms pauses, about 5 seconds. If RUNNING never appears,
        // only a warning is logged and the click handler still reports success.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            var query = RunSc("query", ServiceName);
            if (query.output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase))
            {
                Log("Servis durumu: CALISIYOR");
                return;
            }
            Thread.Sleep(500);
        }
        Log("Uyari: servis baslatildi ama durumu birkac saniye icinde dogrulanamadi. Hizmetler (services.msc) penceresinden kontrol edin.");
    }

    private void UpdateAppSettings(string apiKey, string host, string port)
    {
        var content = File.ReadAllText(AppSettingsPath);
        // A file containing just null makes Parse return null, which throws here; JSON that is not
        // an object makes the string indexers below throw.
        var node = JsonNode.Parse(content) ?? throw new InvalidOperationException("appsettings.json okunamadi.");
        node["ApiKey"] = apiKey;
        node["TargetHost"] = host;
        // The port is stored as a JSON string, the form LoadExistingSettings reads back with
        // GetValue<string>.
        node["TargetPort"] = port;
        var options = new JsonSerializerOptions { WriteIndented = true };
        // Other keys keep their parsed values, and the whole file is rewritten indented.
        File.WriteAllText(AppSettingsPath, node.ToJsonString(options));
    }

    /// <summary>
    /// Returns the exit code with stdout and stderr joined, so callers search both streams
    /// together, for example for RUNNING.
    /// </summary>
    private static (int exitCode, string output) RunSc(params string[] args)
    {
        var psi = new ProcessStartInfo("sc.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Each argument is quoted so that the display name, the description and a binPath with
        // spaces each reach sc.exe as one argument.
        psi.Arguments = string.Join(" ", args.Select(arg => $"\"{arg}\""));

        // Both streams are read to the end before WaitForExit, so the returned text is complete
        // once the exit code is read.
        using var proc = Process.Start(psi)!;
        var stdout = proc.StandardOutput.ReadToEnd();
        var stderr = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        return (proc.ExitCode, stdout + stderr);
    }

    private void LogOutput(string output)
    {
        // Splitting on \n and trimming \r and spaces logs CRLF output line by line and drops blank
        // lines.
        foreach (var line in output.Split('\n'))
        {
            var trimmed = line.Trim('\r', ' ');
            if (trimmed.Length > 0)
                Log(trimmed);
        }
    }

    /// <summary>
    /// This is called with true before the worker starts and with false in finally, so the inputs
    /// unlock after both success and failure.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _installButton.Enabled = !busy;
        _apiKeyBox.Enabled = !busy;
        _hostBox.Enabled = !busy;
        _portBox.Enabled = !busy;
        // A disabled Kapat also leaves Esc, its CancelButton shortcut, doing nothing.
        _closeButton.Enabled = !busy;
        _progressBar.Visible = busy;
        _progressBar.MarqueeAnimationSpeed = busy ? 30 : 0;
        // On false the status text is left alone, keeping the success or failure message set by
        // the click handler.
        if (busy)
        {
            _statusLabel.ForeColor = SystemColors.ControlText;
            _statusLabel.Text = "Kuruluyor...";
        }
    }

    private void Log(string line)
    {
        // RunInstall calls Log from the thread pool; Invoke waits until the UI thread has appended
        // the line, which keeps messages in order.
        if (_logBox.InvokeRequired)
        {
            _logBox.Invoke(() => AppendLog(line));
            return;
        }
        AppendLog(line);
    }

    private void AppendLog(string line)
    {
        _logBox.AppendText(line + Environment.NewLine);
    }
}
