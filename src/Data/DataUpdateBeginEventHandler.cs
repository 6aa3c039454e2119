using System;

namespace Advanced.Data
{
    /// <summary>
    /// Handler for a service's OnDataUpdateBegin event.
    /// </summary>
    public delegate void DataUpdateBeginEventHandler(object sender, EventArgs e);
}
