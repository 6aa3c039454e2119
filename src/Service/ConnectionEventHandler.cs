/*
 * Declares the handler type for OnConnection, passing ConnectionEventArgs with the sender.
 */
namespace Advanced.Communication.Service
{
    public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs e);
}
