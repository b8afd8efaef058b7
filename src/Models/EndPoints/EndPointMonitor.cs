using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using IXVEVO.Models.DeliveryAndStatus.Events;
using IXVEVO.Models.EndPoints.Interfaces;
using IXVEVO.Models.Events.Interfaces;
using IXVEVO.Models.Observe;

namespace IXVEVO.Models.EndPoints
{
    /// <summary>
    /// The states a device monitor reports; the values are the codes of the native monitor.
    /// </summary>
    public enum PhysicalEndPointState
    {
        Unknown = 0,
        Ready = 1,
        Busy = 2,
        Offline = 3,
        LidOpen = 4,
        OutputBinFull = 5,
        MediaJam = 6,
        ActionRequired = 7
    }

    /// <summary>
    /// The native monitor's call back with a new device state.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void EndPointMonitorStatusCallback(IntPtr token, int status);

    /// <summary>
    /// Base of the device monitors: keeps the update interval, the pause flag and the connected
    /// endpoints, and tells each connected endpoint of a reported state.
    /// </summary>
    public abstract class EndPointMonitor : Observable, IEndPointMonitor<IEvent>
    {
        private readonly List<IEndPoint<IEvent>> _endPoints = new List<IEndPoint<IEvent>>();
        private bool _started;

        /// <summary>
        /// Initializes a new instance of the EndPointMonitor class.
        /// </summary>
        protected EndPointMonitor(uint updateInterval)
        {
            UpdateIntervalInSeconds = updateInterval;
        }

        /// <summary>Seconds between two polls of the device.</summary>
        public uint UpdateIntervalInSeconds { get; protected set; }

        /// <summary>The element of the status XML that holds the status message.</summary>
        public string StatusMessageKey { get; protected set; }

        /// <summary>The element of the status XML that holds the device's name.</summary>
        public string DeviceNameKey { get; protected set; }

        /// <summary>Whether reports are held back.</summary>
        public bool IsPaused { get; private set; }

        /// <inheritdoc/>
        public async Task<bool> StartAsync()
        {
            _started = await InternalStartAsync();
            return _started;
        }

        /// <inheritdoc/>
        public void StopMonitor()
        {
            InternalStopMonitor();
            _started = false;
        }

        /// <summary>Whether the monitor is running.</summary>
        public virtual bool IsRunning()
        {
            return _started;
        }

        /// <summary>Changes the interval between two polls; gives the interval in force.</summary>
        public abstract uint SetUpdateInterval(uint updateInterval);

        /// <summary>Holds back reports while paused.</summary>
        public virtual void PauseMonitor(bool pause)
        {
            IsPaused = pause;
        }

        /// <inheritdoc/>
        public virtual void EndPointConnected(IEndPoint<IEvent> endPoint)
        {
            lock (_endPoints)
            {
                _endPoints.Add(endPoint);
            }
        }

        /// <inheritdoc/>
        public virtual void EndPointDisconnected(IEndPoint<IEvent> endPoint)
        {
            lock (_endPoints)
            {
                _endPoints.Remove(endPoint);
            }
        }

        /// <summary>Starts watching the device.</summary>
        protected abstract Task<bool> InternalStartAsync();

        /// <summary>Stops watching the device.</summary>
        protected abstract void InternalStopMonitor();

        /// <summary>
        /// Sets the state, with the status message and device name read from the status XML, on each
        /// connected endpoint and tells the observers with a DeliveryJobEvent per endpoint.
        /// </summary>
        protected void NotifyEndPoints(PhysicalEndPointState state, string endPointStatusXml)
        {
            if (IsPaused)
            {
                return;
            }
            XElement[] elements = endPointStatusXml == null ? new XElement[0] : XDocument.Parse(endPointStatusXml).Descendants().ToArray();
            IEndPoint<IEvent>[] endPoints;
            lock (_endPoints)
            {
                endPoints = _endPoints.ToArray();
            }
            foreach (var endPoint in endPoints)
            {
                endPoint.Status.PhysicalState = state;
                endPoint.Status.StatusMessage = elements.FirstOrDefault(e => e.Name.LocalName == StatusMessageKey)?.Value;
                endPoint.Status.DeviceName = elements.FirstOrDefault(e => e.Name.LocalName == DeviceNameKey)?.Value;
                NotifyOnNext(new DeliveryJobEvent(this, endPoint));
            }
        }
    }
}
