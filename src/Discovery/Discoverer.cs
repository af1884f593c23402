using Janus.Debug;


namespace Janus.Discovery
{
    /// <summary>
    /// Base for device discovery of type T; subclasses call RaiseDiscovery for each device found.
    /// </summary>
    public abstract class Discoverer<T>
    {
        public delegate void DiscoveredEventHandler(Discoverer<T> discoverer, T theDevice);

        private object DiscoveredEventHandlerLock = new object();
        private event DiscoveredEventHandler _DeviceDiscovered;

        public event DiscoveredEventHandler DeviceDiscovered
        {
            add { lock (DiscoveredEventHandlerLock) { _DeviceDiscovered += value; } }
            remove { lock (DiscoveredEventHandlerLock) { _DeviceDiscovered -= value; } }
        }

        protected Janus.Debug.Printer myDebugger;

        public Discoverer()
        {
            myDebugger = Janus.Debug.Manager.CreatePrinter(this);
        }

        protected void RaiseDiscovery(T found)
        {
            myDebugger.PrintLine("RaiseDiscovery");
            // Read once without the lock used by add and remove, so a handler added or removed at
            // the same time may be missed or still run, but the call never finds it null.
            DiscoveredEventHandler discovered = _DeviceDiscovered;
            if (null != discovered)
            {
                myDebugger.PrintLine("RaiseDiscovery1");
                discovered(this, found);
            }
        }

        public abstract void StartDiscovery();
        public abstract void StopDiscovery();
    }
}
