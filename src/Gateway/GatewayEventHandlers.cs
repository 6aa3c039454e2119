/*
 * Declares the event delegate types for PanelGateway; a received message arrives as a
 * MemoryStream.
 */
using System.IO;

namespace Advanced.Communication.Gateway
{
    public delegate void OnConnectedEventHandler(object sender);

    public delegate void OnConnectionLostEventHandler(object sender);

    public delegate void OnMessageReceivedHandler(object sender, MemoryStream msg);
}
