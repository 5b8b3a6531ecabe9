/*
 * Holds one active-session record of a tenant; SaveChanges inserts it as a new row through its own
 * short-lived ScContext.
 */
using System;

namespace Shared.SmartScale
{
    public class SessionActive
    {
        public Guid Id { get; set; }
        public string Tenant { get; set; }
        public DateTime LocalTime { get; set; }

        public void SaveChanges()
        {
            using (ScContext ctx = new ScContext())
            {
                ctx.SessionActives.Add(this);
                ctx.SaveChanges();
            }
        }
    }
}
