using System.Linq;

namespace Shared
{
    public static class Access
    {
        /// <summary>
        /// Returns the active access key whose ApiKey equals apiKey, else null.
        /// </summary>
        public static EndPointKey GetEnpointKey(string apiKey)
        {
            using (ScContext ctx = new ScContext())
            {
                return ctx.EndPointKeys.FirstOrDefault(k => k.ApiKey == apiKey && k.IsActive);
            }
        }
    }
}
