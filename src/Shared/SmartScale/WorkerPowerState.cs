using System;

namespace Shared.SmartScale
{
    /// <summary>
    /// A pending power request of a worker, as GetPowerState sends it.
    /// </summary>
    public class WorkerPowerState
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string SiteCollection { get; set; }
        public string ShouldPowerState { get; set; }
        public DateTime? UpdatePowerStateDate { get; set; }
    }
}
