/*
 * Downloads an installer split into numbered parts into a fresh temporary folder, writing each
 * part to one file while feeding the same bytes into a SHA-256 hash. The installer runs only if
 * the total length and digest match the manifest. A form shows progress. Its Shown handler runs
 * the download and then ends the message loop, and closing the form cancels the shared token. A
 * failure is reported in a message box, and the file and folder are deleted unless the installer
 * was launched.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Every part except the last holds PartSize bytes, and Bytes caps the total, so the sixth part
/// carries 246,682,629 − 5 × 42,000,000 = 36,682,629 bytes.
/// </summary>
internal static class ReleaseManifest
{
    public const int Parts = 6;
    public const long PartSize = 42000000L;
    public const long Bytes = 246682629L;
    public const string Sha256 =
        "C55C4E9822E4515BB8A5BBA0A93BF940F01C5682A62444BF4228ED394673AC5B";
}

internal sealed class ReleaseDownloader : Form
{
    /// <summary>
    /// When the environment variable is set, it replaces the default base. Part names are appended
    /// directly, so the value needs a trailing slash.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("RELEASE_BASE_URL") ??
        "https://releases.example/storage/v1/object/public/paradise-releases/0.9.6/";
    private readonly ProgressBar progress;
    private readonly Label status;
    private readonly CancellationTokenSource cancellation;

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        // The loop outlives the window, so a download cancelled by closing it still cleans up.
        new ReleaseDownloader().Show();
        Application.Run();
    }

    private ReleaseDownloader()
    {
        progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 18 };
        status = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        cancellation = new CancellationTokenSource();
        Text = "Catch Paradise — загрузка установщика";
        ClientSize = new Size(430, 100);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Controls.Add(status);
        Controls.Add(progress);
        // ExitThread runs whether the download succeeded, failed or was cancelled, because
        // Download catches its own exceptions.
        Shown += async delegate { await Download(); Application.ExitThread(); };
        // Cancelling the token aborts any pending request, read or write, and the window still
        // closes.
        FormClosing += delegate { cancellation.Cancel(); };
    }

    private async Task Download()
    {
        // A GUID-named folder gives each run its own location for the installer.
        string packageDir = Path.Combine(Path.GetTempPath(),
            "CatchParadise-" + Guid.NewGuid().ToString("N"));
        string setup = Path.Combine(packageDir, "CatchParadise-Setup-0.9.6-x64.exe");
        bool started = false;
        try
        {
            // Adds TLS 1.2 to the allowed protocols without removing any that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Directory.CreateDirectory(packageDir);
            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(5);
                using (FileStream destination = File.Create(setup))
                using (SHA256 hash = SHA256.Create())
                {
                    long completed = 0;
                    for (int part = 1; part <= ReleaseManifest.Parts; part++)
                    {
                        // The expected length of this part is the smaller of PartSize and what is
                        // left of Bytes.
                        long remaining = Math.Min(ReleaseManifest.PartSize,
                            ReleaseManifest.Bytes - completed);
                        using (HttpResponseMessage response = await client.GetAsync(
                            BaseUrl + "part-" + part + ".bin",
                            HttpCompletionOption.ResponseHeadersRead,
                            cancellation.Token))
                        {
                            response.EnsureSuccessStatusCode();
                            using (Stream source = await response.Content.ReadAsStreamAsync())
                            {
                                byte[] buffer = new byte[131072];
                                while (remaining > 0)
                                {
                                    // Reads are capped at the part's remaining length, so bytes
                                    // beyond it are never written or hashed.
                                    int count = await source.ReadAsync(buffer, 0,
                                        (int)Math.Min(buffer.Length, remaining),
                                        cancellation.Token);
                                    // A stream that ends before the expected length means the part
                                    // was truncated.
                                    if (count == 0) throw new InvalidDataException(
                                        "Неполная загрузка.");
                                    await destination.WriteAsync(buffer, 0, count,
                                        cancellation.Token);
                                    hash.TransformBlock(buffer, 0, count, null, 0);
                                    remaining -= count;
                                    completed += count;
                                    // The multiplication is done in long to avoid int overflow.
                                    // For example, after the first part, 42,000,000 × 100 /
                                    // 246,682,629 gives 17 percent.
                                    progress.Value = (int)(completed * 100 /
                                        ReleaseManifest.Bytes);
                                    status.Text = "Загрузка Catch Paradise… " +
                                        progress.Value + "%";
                                }
                                // One more read must report end of stream, because any extra byte
                                // means the part is longer than the manifest allows.
                                int end = await source.ReadAsync(buffer, 0, 1,
                                    cancellation.Token);
                                if (end != 0) throw new InvalidDataException(
                                    "Неверный размер части.");
                            }
                        }
                    }
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    string digest = BitConverter.ToString(hash.Hash).Replace("-", "");
                    // The hex digest has its dashes removed and is compared without regard to
                    // case.
                    if (completed != ReleaseManifest.Bytes ||
                        !string.Equals(digest, ReleaseManifest.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Контрольная сумма установщика не совпала.");
                }
            }
            // If the window was closed after the last read, this still stops the launch.
            cancellation.Token.ThrowIfCancellationRequested();
            ProcessStartInfo start = new ProcessStartInfo(setup);
            start.UseShellExecute = true;
            // started becomes true only after Process.Start returns, so the finally block keeps
            // the installer on disk only when it was launched.
            using (Process.Start(start)) started = true;
            Close();
        }
        catch (OperationCanceledException)
        {
            // The client's five-minute timeout also surfaces as a cancellation. An uncancelled
            // token separates that case from the user closing the window, which stays silent.
            if (!IsDisposed && !cancellation.IsCancellationRequested)
                ShowDownloadError("Сервер не ответил вовремя.");
        }
        catch (Exception ex)
        {
            if (!IsDisposed) ShowDownloadError(ex.Message);
        }
        finally
        {
            // Directory.Delete without recursion removes only an empty folder, so it has to follow
            // the file deletion. Cleanup errors are ignored.
            if (!started) try
            {
                if (File.Exists(setup)) File.Delete(setup);
                if (Directory.Exists(packageDir)) Directory.Delete(packageDir);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Closing after the box is dismissed lets Download return, and the Shown handler then ends the
    /// loop.
    /// </summary>
    private void ShowDownloadError(string message)
    {
        MessageBox.Show(this,
            "Не удалось скачать установщик. " + message,
            Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        Close();
    }
}
