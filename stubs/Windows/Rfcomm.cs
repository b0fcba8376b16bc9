// Stand-in for Windows.Devices.Bluetooth.Rfcomm, part of the stand-in for Windows' Bluetooth API
// (stubs/Windows): an RFCOMM service names the endpoint a StreamSocket connects to.
using System;
using System.Collections.Generic;
using Windows.Networking;

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public class RfcommDeviceService : IDisposable
    {
        internal RfcommDeviceService(HostName connectionHostName, string connectionServiceName)
        {
            ConnectionHostName = connectionHostName;
            ConnectionServiceName = connectionServiceName;
        }

        public HostName ConnectionHostName { get; private set; }
        public string ConnectionServiceName { get; private set; }

        public void Dispose()
        {
        }
    }

    public class RfcommDeviceServicesResult
    {
        internal RfcommDeviceServicesResult(IReadOnlyList<RfcommDeviceService> services)
        {
            Services = services;
        }

        public IReadOnlyList<RfcommDeviceService> Services { get; private set; }
    }
}
