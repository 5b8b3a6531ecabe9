using System.Collections.Generic;

namespace Shared.SmartScale
{
    /// <summary>
    /// The configuration of a tenant, stored as JSON in its EndPointKey.
    /// </summary>
    public class TenantConfiguration
    {
        public int CitrixMode { get; set; }
        public List<SiteCollectionConfiguration> SiteCollectionConfigurations { get; set; }

        public class SiteCollectionConfiguration
        {
            public string Name { get; set; }
            public List<ActiveLogoffCondition> ActiveLogoffConditions { get; set; }
            public ScaleParameter ScaleParameters { get; set; }

            // The fields of a condition and of the scale parameters are carried through whole,
            // as they are stored.
            public class ActiveLogoffCondition : Dictionary<string, object>
            {
            }

            public class ScaleParameter : Dictionary<string, object>
            {
            }
        }
    }
}
