using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace Shared
{
    /// <summary>
    /// An access key of a tenant. Keys are written by the portal; this program only reads them.
    /// </summary>
    public class EndPointKey
    {
        [Key]
        public string ApiKey { get; set; }
        public string Tenant { get; set; }
        public int CitrixMode { get; set; }
        // The tenant's configuration as JSON (a TenantConfiguration).
        public string Configuration { get; set; }
        public bool IsActive { get; set; }

        public List<EndPointKey> GetAllActiveTenants()
        {
            using (ScContext ctx = new ScContext())
            {
                return ctx.EndPointKeys.Where(k => k.IsActive).ToList();
            }
        }
    }
}
