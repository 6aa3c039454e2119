/*
 * Declares the OnNodeChanged handler, which gets only a plain EventArgs.
 */
using System;

namespace Advanced.Communication.Service
{
    public delegate void NodeChangedEventHandler(object sender, EventArgs e);
}
