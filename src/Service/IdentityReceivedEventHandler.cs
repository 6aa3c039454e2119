/*
 * Declares the OnIdentityReceived handler, carrying IdentityReceivedEventArgs with the sender.
 */
namespace Advanced.Communication.Service
{
    public delegate void IdentityReceivedEventHandler(object sender, IdentityReceivedEventArgs e);
}
