/*
 * Serializable settings for one scheduled run: an Id, a repeat Interval, a Frequency, a start
 * time, a task name and an enabled flag. A new schedule is daily, every 1, starting at the current
 * local time, and disabled.
 */
using System;

using System.Runtime.Serialization;


namespace MelvoVia.DataModel.Wrapper
{
    [DataContract]
    public class Schedule
    {
        public Schedule()
        {
            this.Id = Guid.NewGuid();
            this.Interval = 1;
            this.Frequency = Frequency.Daily;
            this.StartDateTime = DateTime.Now;
            this.IsEnabled = false;
        }

        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public short Interval { get; set; }

        [DataMember]
        public DateTime StartDateTime { get; set; }

        [DataMember]
        public string TaskName { get; set; }
        
        [DataMember]
        public Frequency Frequency { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }
    }
}
