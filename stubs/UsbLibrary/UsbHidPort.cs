// Stand-in for the program's USB HID library (Windows code, not available here). It keeps the
// members the program calls and connects them to the stand-in LAN module in LanModule.cs instead of
// a real device. Plug() and Unplug() let a test take the module away and bring it back.
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace UsbLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    public class DataRecievedEventArgs : EventArgs
    {
        /// <summary>The input report, report ID first.</summary>
        public byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    public class HIDDevice
    {
        public int OutputReportLength { get { return 64; } }
    }

    public class SpecifiedDevice : HIDDevice
    {
        private readonly UsbHidPort port;

        internal SpecifiedDevice(UsbHidPort port)
        {
            this.port = port;
        }

        /// <summary>Hands an output report (report ID first) to the module; it answers later, on its own thread.</summary>
        public void SendData(byte[] data)
        {
            port.Send(data);
        }
    }

    public class UsbHidPort : Component
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private bool plugged = true;
        private bool resetReported;

        public int ProductId { get; set; }
        public int VendorId { get; set; }
        public SpecifiedDevice SpecifiedDevice { get; private set; }
        public string Product_String { get; private set; }
        public string SerialNumber_String { get; private set; }
        /// <summary>The module behind the port.</summary>
        public LanModule Module { get; private set; }

        public event EventHandler OnSpecifiedDeviceArrived;
        public event EventHandler OnSpecifiedDeviceRemoved;
        public event EventHandler OnDeviceArrived;
        public event EventHandler OnDeviceRemoved;
        public event EventHandler OnDataSend;
        public event DataRecievedEventHandler OnDataRecieved;

        public UsbHidPort()
        {
            Module = new LanModule(this);
        }

        public UsbHidPort(IContainer container) : this()
        {
            container.Add(this);
        }

        /// <summary>
        /// Device notifications go to this window. The first time, the module reports its reset cause;
        /// a window handle that is created again does not power the module up again.
        /// </summary>
        public void RegisterHandle(IntPtr handle)
        {
            if (!resetReported) Module.ReportEvent(LanModule.EventPowerOnReset);
            resetReported = true;
        }

        public void ParseMessages(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE) CheckDevicePresent();
        }

        /// <summary>Raises the arrival or removal events when the module's presence has changed.</summary>
        public void CheckDevicePresent()
        {
            if (plugged && SpecifiedDevice == null)
            {
                Product_String = Environment.GetEnvironmentVariable("LANMODULE_PRODUCT") ?? "LAN module v1.40";
                SerialNumber_String = Environment.GetEnvironmentVariable("LANMODULE_SERIAL") ?? "12345";
                SpecifiedDevice = new SpecifiedDevice(this);
                if (OnDeviceArrived != null) OnDeviceArrived(this, EventArgs.Empty);
                if (OnSpecifiedDeviceArrived != null) OnSpecifiedDeviceArrived(this, EventArgs.Empty);
            }
            else if (!plugged && SpecifiedDevice != null)
            {
                SpecifiedDevice = null;
                if (OnDeviceRemoved != null) OnDeviceRemoved(this, EventArgs.Empty);
                if (OnSpecifiedDeviceRemoved != null) OnSpecifiedDeviceRemoved(this, EventArgs.Empty);
            }
        }

        public void Unplug()
        {
            plugged = false;
            CheckDevicePresent();
        }

        public void Plug()
        {
            plugged = true;
            CheckDevicePresent();
        }

        internal void Send(byte[] report)
        {
            Module.Receive(report);
            if (OnDataSend != null) OnDataSend(this, EventArgs.Empty);
        }

        internal void Deliver(byte[] report)
        {
            if (OnDataRecieved != null) OnDataRecieved(this, new DataRecievedEventArgs(report));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Module.Stop();
            base.Dispose(disposing);
        }
    }
}
