// Stand-in for WPF's System.Windows.Application.Current.Dispatcher.Invoke(Action), which does not
// run on Linux. Compiled into the test project only, never into the app. Invoke runs the action at
// once on the caller's thread, one caller at a time, as the real dispatcher serialises calls from
// Kestrel's threads and the UI.
using System;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; } = new Application();

        public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        private readonly object _gate = new object();

        public void Invoke(Action callback)
        {
            lock (_gate)
            {
                callback();
            }
        }
    }
}
