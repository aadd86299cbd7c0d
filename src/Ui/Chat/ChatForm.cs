/*
 * Shows a chat log, an entry row, microphone and camera toggles, and a picture of the other side's
 * camera. The form only reports user actions through SendRequested, VoiceToggled and
 * CameraToggled. Incoming lines, video frames and the other side's state arrive through the public
 * methods. Closing by the user only hides it, so the instance and its log last for the session.
 */
using System.IO;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Ui;

namespace RemoteDesktop.App.Ui.Chat;

/// <summary>
/// The chat window of a support session: the lines of both sides, the microphone and camera
/// switches and the other side's camera. Closing it only hides it.
/// </summary>
internal sealed class ChatForm : Form
{
    private readonly string _peer;
    /// <summary>
    /// Hidden until a frame arrives or SetPeerCamera(true) is called.
    /// </summary>
    private readonly PictureBox _video = new() { Dock = DockStyle.Top, Height = 270, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black, Visible = false };
    private readonly TextBox _log = UiTheme.Style(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical });
    private readonly TextBox _input = UiTheme.Input(0);
    private readonly CheckBox _microphone = Toggle(Texts.MeetingMicOff);
    private readonly CheckBox _camera = Toggle(Texts.CameraOff);
    private readonly Label _peerVoice = new() { Text = Texts.PeerMicOn, AutoSize = true, ForeColor = UiTheme.Success, Margin = new Padding(8, 8, 0, 0), Visible = false };

    public event Action<string>? SendRequested;
    public event Action<bool>? CameraToggled;
    public event Action<bool>? VoiceToggled;

    public ChatForm(string title)
    {
        _peer = title;
        Text = Texts.Chat + " — " + title;
        AppIcon.Apply(this);
        BackColor = UiTheme.Background;
        ForeColor = UiTheme.Text;
        Font = UiTheme.Body;
        ClientSize = new Size(480, 560);
        StartPosition = FormStartPosition.CenterScreen;

        var send = UiTheme.PrimaryButton(Texts.ChatSend);
        send.Dock = DockStyle.Right;
        send.Click += (_, _) => Send();
        _input.Dock = DockStyle.Fill;
        _input.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
                return;
            // Suppressed so the Enter key does not also reach the text box after sending.
            e.SuppressKeyPress = true;
            Send();
        };
        CueBanner.Set(_input, Texts.MeetingChatPlaceholder);
        var entry = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(6, 4, 6, 4) };
        entry.Controls.AddRange([_input, send]);

        _microphone.CheckedChanged += (_, _) =>
        {
            _microphone.Text = _microphone.Checked ? Texts.MeetingMicOn : Texts.MeetingMicOff;
            // Raised on every change of Checked, including ResetCamera turning a checked camera
            // off.
            VoiceToggled?.Invoke(_microphone.Checked);
        };
        _camera.CheckedChanged += (_, _) =>
        {
            _camera.Text = _camera.Checked ? Texts.CameraOn : Texts.CameraOff;
            CameraToggled?.Invoke(_camera.Checked);
        };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4, 4, 4, 0) };
        bar.Controls.AddRange([_microphone, _camera, _peerVoice]);

        // The log is added first, so it fills whatever space is left after the video, toolbar and
        // entry row dock.
        Controls.AddRange([_log, _video, bar, entry]);
    }

    private static CheckBox Toggle(string text) => new()
    {
        Text = text, Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, AutoSize = true,
        BackColor = UiTheme.SurfaceRaised, ForeColor = UiTheme.Text, MinimumSize = new Size(120, 30),
        TextAlign = ContentAlignment.MiddleCenter
    };

    private void Send()
    {
        var text = _input.Text.Trim();
        // Blank or whitespace-only input is ignored and the text box is not cleared.
        if (text.Length == 0)
            return;
        _input.Clear();
        // The user's own line is echoed locally before SendRequested is raised.
        Append(Texts.ChatYou + ": " + text);
        SendRequested?.Invoke(text);
    }

    private void Append(string line) => _log.AppendText($"{DateTime.Now:HH:mm}  {line}\r\n");

    public void AppendSystem(string line) => Append("— " + line);

    public void AppendTheirs(string text) => Append(_peer + ": " + text);

    public void NotifyIncoming()
    {
        if (!ContainsFocus)
            FlashWindow.Start(this);
    }

    public void ShowPeerVideo(byte[] jpeg)
    {
        // Copied into a new Bitmap because an image read from a stream needs that stream to stay
        // open. The copy is independent of it.
        using var image = Image.FromStream(new MemoryStream(jpeg));
        SetPicture(new Bitmap(image));
        _video.Visible = true;
    }

    public void SetPeerCamera(bool on)
    {
        _video.Visible = on;
        if (!on)
            SetPicture(null);
    }

    public void SetPeerVoice(bool on) => _peerVoice.Visible = on;

    public void ResetCamera() => _camera.Checked = false;

    private void SetPicture(Image? image)
    {
        // The old image is freed only after the swap, so the PictureBox never holds a disposed
        // image.
        var old = _video.Image;
        _video.Image = image;
        old?.Dispose();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user close is turned into a hide; closes for other reasons proceed.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }
}
