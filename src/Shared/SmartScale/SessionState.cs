using System;
using System.ComponentModel.DataAnnotations;

namespace Shared.SmartScale
{
    /// <summary>
    /// A session report of a worker at the agent's local time.
    /// </summary>
    public class SessionState
    {
        [Key]
        public Guid Guid { get; set; }
        public string Tenant { get; set; }
        public Guid WorkerId { get; set; }
        public string WorkerName { get; set; }
        public DateTime LocalTime { get; set; }
        public int SessionCountAll { get; set; }
        public int SessionCountConnected { get; set; }
        public int SessionCountDiconnected { get; set; }
        public int Load { get; set; }

        /// <summary>
        /// Inserts this report under its Guid; a Guid.Empty gets a new Guid, so the same object
        /// can be saved again as a new row.
        /// </summary>
        public void SaveChanges()
        {
            using (ScContext ctx = new ScContext())
            {
                ctx.SessionStates.Add(this);
                ctx.SaveChanges();
            }
        }
    }
}
