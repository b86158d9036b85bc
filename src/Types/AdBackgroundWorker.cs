/*
 * Runs background work under a chosen culture. OnDoWork gives the worker thread Culture as both
 * its formatting and UI culture before the DoWork handlers run.
 */
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace Advanced.Types
{
    public class AdBackgroundWorker : BackgroundWorker
    {
        public CultureInfo Culture { get; set; }

        protected override void OnDoWork(DoWorkEventArgs e)
        {
            // Culture must be set before the work starts, because a null value makes this setter
            // throw.
            Thread.CurrentThread.CurrentCulture = Culture;
            Thread.CurrentThread.CurrentUICulture = Culture;
            base.OnDoWork(e);
        }
    }
}
