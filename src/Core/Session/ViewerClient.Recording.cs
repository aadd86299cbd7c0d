namespace RemoteDesktop.Core.Session;

public sealed partial class ViewerClient
{
    public SessionRecorder? Recorder { get; set; }

    public void RecordEvent(string text) => throw new NotImplementedException("#6");
    public void SendRecordingState(bool on) => throw new NotImplementedException("#6");
}
