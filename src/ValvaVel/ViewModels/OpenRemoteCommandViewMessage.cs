using CommunityToolkit.Mvvm.Messaging.Messages;

namespace ValvaVel.ViewModels
{
    // Asks the main window to open the remote-command view of the connected machine.
    public struct OpenRemoteCommandViewData
    {
    }

    /// <summary>
    /// Carries no data, so the message type alone is the request. MonitoringViewModel sends it on
    /// the UI thread.
    /// </summary>
    public class OpenRemoteCommandViewMessage : ValueChangedMessage<OpenRemoteCommandViewData>
    {
        public OpenRemoteCommandViewMessage(OpenRemoteCommandViewData value) : base(value)
        {
        }
    }
}
