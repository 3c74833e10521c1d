// Stand-in for WPF's System.Windows.Application, the host program's application object; WPF
// itself does not run on Mono. The host creates one, and Current then gives it.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}
