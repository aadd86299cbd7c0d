using RemoteDesktop.Core.Protocol;

namespace RemoteDesktop.Core.Protocol
{
    public static partial class MessageType
    {
        // Viewer to host: Bool, whether the operator records the session.
        public const byte RecordingState = 110;
    }
}

namespace RemoteDesktop.Core.Session
{
    public sealed partial class ViewerClient
    {
        /// <summary>While set, each screen size and frame received is written to it.</summary>
        public SessionRecorder? Recorder { get; set; }

        public void RecordEvent(string text) => Recorder?.WriteEvent(text);

        public void SendRecordingState(bool on) => Send(MessageType.RecordingState, W().Bool(on).ToArray());
    }
}
