/*
 * Runs the device library once on the current machine and prints each result. It covers the
 * network services and whether any address is assigned, the device's persistent identity, the CPU
 * usage of the whole machine and of this process, and the contents of a small memory data ring.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Utilities.Device;

namespace Utilities.Device.Example
{
    /// <summary>
    /// Prints what the device library finds on this machine: the network services (through
    /// connmanctl on the PATH), the persistent info, the CPU usage and a memory data ring.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            foreach (DeviceNetworkInterface service in DeviceNetworkSettings.GetNetworkInterfaces())
            {
                Console.WriteLine("Network {0}: {1} {2}, {3} IPv4 {4}/{5} gateway {6}, DNS {7}", service.ServiceName, service.Ethernet.Interface, service.InterfaceState,
                    service.IPV4.Method, service.IPV4.Address, service.IPV4.Netmask, service.IPV4.Gateway, service.Nameserversettings.Nameservers);
            }
            Console.WriteLine("At least one address assigned: {0}", NetInterfaceMonitor.IsAtLeastOneAddressAssigned());

            var info = new DevicePersistentInfo();
            Console.WriteLine("Serial number: {0}, model: {1} ({2}), manufacturer: {3}", info.SerialNumber, info.ModelName, info.PcbNumber, info.Manufacturer);

            // Update runs before and after a 500 ms pause, so the printed figures are read after
            // the second sample.
            var cpu = new CPUUsage(Process.GetCurrentProcess().Id);
            cpu.Update();
            Thread.Sleep(500);
            cpu.Update();
            Console.WriteLine("CPU usage: {0:F1}% in all, {1:F1}% by this process", cpu.TotalCPUUsage, cpu.ProcessCPUUsage);

            // The ring holds three entries and receives four, with time stamps one tick apart. The
            // oldest is dropped, so this prints second, third, fourth, and then fourth as the
            // last.
            var ring = new MemoryDataRing<string>(3);
            long start = DateTime.UtcNow.Ticks;
            string[] samples = { "first", "second", "third", "fourth" };
            for (int i = 0; i < samples.Length; i++)
            {
                ring.InsertData(start + i, samples[i]);
            }
            Console.WriteLine("Memory ring since start: {0}; last: {1}", string.Join(", ", ring.GetDataSince(start)), ring.RetrieveLastData());
        }
    }
}
