// Stand-in for WMI (System.Management), compiled into the program when it is not built on
// Windows: Mono's System.Management throws NotImplementedException. It answers the program's one
// query, "Select Name from Win32_PnpEntity", with one device for each serial port that
// SerialPort.GetPortNames finds, named the way Windows names a serial device.
using System.Collections.Generic;
using System.IO.Ports;

namespace System.Management
{
    class ManagementObject : IDisposable
    {
        readonly string _name;

        public ManagementObject(string name)
        {
            _name = name;
        }

        public object GetPropertyValue(string propertyName)
        {
            return propertyName == "Name" ? _name : null;
        }

        public void Dispose()
        {
        }
    }

    class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    class ManagementObjectSearcher : IDisposable
    {
        public ManagementObjectSearcher(string query)
        {
        }

        public ManagementObjectCollection Get()
        {
            ManagementObjectCollection found = new ManagementObjectCollection();

            foreach (string port in SerialPort.GetPortNames())
                found.Add(new ManagementObject("Communications Port (COM " + port + ")"));

            return found;
        }

        public void Dispose()
        {
        }
    }
}
