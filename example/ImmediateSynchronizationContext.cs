using System.Threading;

namespace Example
{
    /// <summary>
    /// Runs what the BackgroundWorker posts at once on its own thread, as a console has no UI
    /// thread, so each progress line is printed before the upgrade moves on.
    /// </summary>
    public class ImmediateSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state)
        {
            callback(state);
        }
    }
}
