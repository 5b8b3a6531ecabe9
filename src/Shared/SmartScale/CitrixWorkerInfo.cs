using System;

namespace Shared.SmartScale
{
    /// <summary>
    /// A worker as the Citrix controller reports it.
    /// </summary>
    public class CitrixWorkerInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsInMaintenance { get; set; }
        public string CurrentPowerState { get; set; }
        public DateTime LastUpdateUtc { get; set; }
    }
}
