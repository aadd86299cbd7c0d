/*
 * Shows the customer a notice whenever a viewer starts or stops recording the session.
 * HandleRecording is last in Dispatch's chain. It reads the flag on the receive thread and posts
 * the notice to the UI thread, where _recordingNotice holds the single note on screen.
 */
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.Core.App;

public sealed partial class SupportHost
{
    private Form? _recordingNotice;

    private partial bool HandleRecording(Viewer viewer, byte type, byte[] payload)
    {
        if (type != MessageType.RecordingState)
            return false;
        var on = new PayloadReader(payload).Bool();
        // A recording starts from a whole screen.
        viewer.KeyFrame |= on;
        Ui(() => ShowRecordingNotice(on ? Texts.HostRecordingStarted(viewer.Name) : Texts.HostRecordingStopped(viewer.Name), on));
        return true;
    }

    /// <summary>Tells the customer in a small always-on-top note above the taskbar; the stopped note goes away by itself.</summary>
    private void ShowRecordingNotice(string text, bool on)
    {
        // Only one note shows at a time; a new state replaces the previous note.
        _recordingNotice?.Close();
        var notice = _recordingNotice = new Form
        {
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            TopMost = true,
            StartPosition = FormStartPosition.Manual,
            BackColor = on ? UiTheme.Danger : UiTheme.SurfaceRaised,
            Size = new Size(340, 36)
        };
        notice.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, ForeColor = Color.White, Font = UiTheme.BodyBold, TextAlign = ContentAlignment.MiddleCenter });
        var area = Screen.PrimaryScreen.WorkingArea;
        // Places the note in the bottom-right corner of the primary screen's working area, with a
        // 12-pixel margin.
        notice.Location = new Point(area.Right - notice.Width - 12, area.Bottom - notice.Height - 12);
        notice.Show();
        // Only the stopped note closes itself, after 6 seconds on the UI thread. The started note
        // stays until a new one replaces it.
        if (!on)
            Task.Delay(6000).ContinueWith(_ => Ui(notice.Close));
    }
}
