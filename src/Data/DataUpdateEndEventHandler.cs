using System;

namespace Advanced.Data
{
    /// <summary>
    /// Handler for a service's OnDataUpdateEnd event.
    /// </summary>
    public delegate void DataUpdateEndEventHandler(object sender, EventArgs e);
}
