/*
 * Creates each output context with a fresh Guid, the local creation time and default
 * OutputSettings; DownloadFolder stays null until assigned.
 */
using System;
using MelvoVia.DataModel.Wrapper;

namespace MelvoVia.DataModel.CollectedData
{
    public class OutputContext
    {
        public Guid Id { get; set; }
        public DateTime Date { get; set; }
        public string DownloadFolder { get; set; }
        public OutputSettings OutputSettings { get; set; }
        public OutputContext()
        {
            Id = Guid.NewGuid();
            OutputSettings = new OutputSettings();
            Date = DateTime.Now;
        }
    }
}
