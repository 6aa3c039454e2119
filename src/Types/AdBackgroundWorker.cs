using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace Advanced.Types
{
    /// <summary>
    /// A BackgroundWorker whose DoWork runs with Culture as the worker thread's CurrentUICulture.
    /// </summary>
    public class AdBackgroundWorker : BackgroundWorker
    {
        private CultureInfo culture;

        public CultureInfo Culture
        {
            get { return culture; }
            set { culture = value; }
        }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            if (culture != null)
            {
                Thread.CurrentThread.CurrentUICulture = culture;
            }

            base.OnDoWork(e);
        }
    }
}
