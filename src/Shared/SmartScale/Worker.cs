using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Shared.SmartScale
{
    /// <summary>
    /// A worker (VM) of a tenant, as its agent and the Citrix controller report it.
    /// </summary>
    public class Worker
    {
        // True when this object was loaded from its stored row, so that SaveChanges updates that
        // row; a posted worker is inserted as a new one.
        private bool isStored;

        public Guid Id { get; set; }
        public string Tenant { get; set; }
        public string Name { get; set; }
        public string Domain { get; set; }
        public string SiteCollection { get; set; }
        public string Location { get; set; }
        public string VmSize { get; set; }
        public string LocalTimeZoneId { get; set; }
        public bool IsAzure { get; set; }
        public bool IsInMaintenance { get; set; }
        public DateTime LastUpdateUtc { get; set; }
        public DateTime? LastSessionDataUtc { get; set; }
        public int LastSessionCountAll { get; set; }
        public int LastSessionCountConnected { get; set; }
        public int LastSessionCountDiconnected { get; set; }
        public int LastSessionLoad { get; set; }
        public string UpdatePowerState { get; set; }
        public DateTime? UpdatePowerStateDate { get; set; }
        public int UpdatePowerRetryCount { get; set; }
        public string UpdatePowerStateErrorMessage { get; set; }
        public bool UpdatePowerStateStarted { get; set; }

        public Worker()
        {
        }

        /// <summary>
        /// Loads the stored worker with this id; Id stays Guid.Empty when there is none.
        /// </summary>
        public Worker(Guid id)
        {
            using (ScContext ctx = new ScContext())
            {
                Worker worker = ctx.Workers.AsNoTracking().FirstOrDefault(w => w.Id == id);
                if (worker != null)
                {
                    ctx.Entry(this).CurrentValues.SetValues(worker);
                    isStored = true;
                }
            }
        }

        public void SaveChanges()
        {
            using (ScContext ctx = new ScContext())
            {
                if (isStored)
                    ctx.Workers.Update(this);
                else
                    ctx.Workers.Add(this);
                ctx.SaveChanges();
            }
        }
    }
}
