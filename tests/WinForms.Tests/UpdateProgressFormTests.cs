/*
 * Drives UpdateProgressForm's timer by hand to check its progress stages, tray behaviour and
 * auto-close. Each test owns a fresh install folder. The form's progress moves from waiting on the
 * previous process, to that process having exited, to finding an installed executable whose file
 * version matches the expected one. Progress is read from the private _milestone field after each
 * forced tick.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public sealed class UpdateProgressFormTests : IDisposable {
    private readonly string _installRoot = Path.Combine(Path.GetTempPath(), "postfor-update-" + Guid.NewGuid().ToString("N"));

    public UpdateProgressFormTests() {
        Directory.CreateDirectory(_installRoot);
    }

    public void Dispose() {
        Directory.Delete(_installRoot, true);
    }

    private static void Tick(UpdateProgressForm form) {
        // Calls the timer handler directly, so each call is exactly one progress check.
        ControlHarness.Invoke(form, "TimerTick", form, EventArgs.Empty);
    }

    private static string TestFileVersion() {
        // The expected version is the test assembly's own file version, so copying that assembly
        // as PostFor.exe gives a matching file.
        return FileVersionInfo.GetVersionInfo(typeof(UpdateProgressFormTests).Assembly.Location).FileVersion;
    }

    [Fact]
    public void ProgressFollowsThePreviousProcessAndTheInstalledFiles() {
        string version = TestFileVersion();
        using (Process previous = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        using (UpdateProgressForm form = new UpdateProgressForm(previous.Id, version, _installRoot)) {
            Tick(form);
            // While the previous process is running, progress stays at 8.
            Assert.Equal(8, ControlHarness.Field<int>(form, "_milestone"));

            previous.Kill();
            previous.WaitForExit();
            Tick(form);
            // Once the process has exited, progress moves to 35.
            Assert.Equal(35, ControlHarness.Field<int>(form, "_milestone"));

            string folder = Directory.CreateDirectory(Path.Combine(_installRoot, "current")).FullName;
            File.Copy(typeof(UpdateProgressFormTests).Assembly.Location, Path.Combine(folder, "PostFor.exe"));
            // A matching PostFor.exe under "current" raises progress to 78.
            Tick(form);
            Assert.Equal(78, ControlHarness.Field<int>(form, "_milestone"));
        }
    }

    [Fact]
    public void FilesOfAnotherVersionDoNotCount() {
        File.Copy(typeof(UpdateProgressFormTests).Assembly.Location, Path.Combine(_installRoot, "PostFor.exe"));
        // Process id 0 counts as already exited, so progress reaches 35. The copied file's version
        // differs from "1.0.1", so it goes no further.
        using (UpdateProgressForm form = new UpdateProgressForm(0, "1.0.1", _installRoot)) {
            Tick(form);
            Assert.Equal(35, ControlHarness.Field<int>(form, "_milestone"));
        }
    }

    [Fact]
    public void HideAndCloseGoToTheTrayAndComeBack() {
        using (UpdateProgressForm form = new UpdateProgressForm(0, "1.0", _installRoot)) {
            form.Show();
            // The form is painted before the button rectangles are read, so they hold their
            // laid-out positions.
            ControlHarness.Paint(form).Dispose();
            foreach (string button in new[] { "_hideButton", "_closeButton" }) {
                RectangleF bounds = ControlHarness.Field<RectangleF>(form, button);
                // Clicks the centre of each button's rectangle.
                MouseEventArgs click = new MouseEventArgs(MouseButtons.Left, 1, (int)(bounds.X + bounds.Width / 2), (int)(bounds.Y + bounds.Height / 2), 0);
                ControlHarness.Invoke(form, "OnMouseDown", click);
                Assert.False(form.Visible, button);

                NotifyIcon tray = ControlHarness.Field<NotifyIcon>(form, "_notifyIcon");
                Assert.True(tray.Visible);
                // The first tray menu item brings the form back.
                tray.ContextMenuStrip.Items[0].PerformClick();
                Assert.True(form.Visible, button);
            }

            form.Close();
            // Closing hides the form and does not dispose it.
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);
        }
    }

    [Fact]
    public void CompletedUpdateClosesAfterTheDelay() {
        UpdateProgressForm form = new UpdateProgressForm(0, "1.0", _installRoot);
        form.Show();
        ControlHarness.SetField(form, "_completed", true);
        ControlHarness.SetField(form, "_completedAt", DateTime.UtcNow);
        // A completion stamped just now is still within the delay, so the form stays visible.
        Tick(form);
        Assert.True(form.Visible);

        ControlHarness.SetField(form, "_completedAt", DateTime.UtcNow.AddSeconds(-2));
        Tick(form);
        // Two seconds after completion, the form has closed, either hidden or disposed.
        Assert.True(form.IsDisposed || !form.Visible);
    }
}
