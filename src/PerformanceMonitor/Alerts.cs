namespace PerformanceMonitor
{
    /// <summary>
    /// The performance monitor alert utility that MemoryPerformanceBusiness.GetEventAlertsMemory creates.
    /// </summary>
    public class Alerts
    {
    }
}
