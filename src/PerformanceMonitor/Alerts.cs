namespace PerformanceMonitor
{
    /// <summary>
    /// Performance monitor alerts; nothing calls a member yet.
    /// </summary>
    public class Alerts
    {
    }
}
