// Stand-in for WPF's System.Windows.Threading.Dispatcher: Invoke runs the action at once, one
// action at a time, as the single UI thread would.
namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly object _uiThread = new object();

        public void Invoke(Action callback)
        {
            lock (_uiThread)
            {
                callback();
            }
        }
    }
}
