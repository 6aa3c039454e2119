/*
 * Declares the OnProcessMessage handler, passing the message as a MemoryStream.
 */
using System.IO;

namespace Advanced.Communication.Service
{
    public delegate void ProcessMessageEventHandler(object sender, MemoryStream message);
}
