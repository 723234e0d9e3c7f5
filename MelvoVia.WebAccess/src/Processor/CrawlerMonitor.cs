/*
 * Shared state between a crawl and its controller: a cancellation flag read and written under a
 * lock on the monitor, and a MessageLogged event that Report raises, doing nothing when nobody
 * subscribes.
 */
using System;

namespace MelvoVia.WebAccess.Processor
{
    public class CrawlerMonitor
    {
        public event Action<string> MessageLogged;

        private bool crawlingCancelled;

        public bool CrawlingCancelled
        {
            get
            {
                lock (this)
                {
                    return crawlingCancelled;
                }
            }
            set
            {
                lock (this)
                {
                    crawlingCancelled = value;
                }
            }
        }

        public void Report(string message)
        {
            if (MessageLogged != null)
                MessageLogged(message);
        }
    }
}
