/*
 * Tracks the machine's serial ports as status objects. SerialPortStatus holds a port's name, an
 * open flag and whether the port is currently present, each set through the base SetValue.
 * SerialPortManagement keeps one list of these objects, fills it at construction and refreshes it
 * on each GetAllPorts call. A refresh marks known ports as present or absent and appends newly
 * seen ones, and no entry is ever removed.
 */
using CylaTo;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;

namespace BradeTor
{
    public class SerialPortStatus: ViewModeBase
    {
        private String _PortName = string.Empty;
        public String PortName
        {
            get { return _PortName; }
            set { SetValue(ref _PortName, value); }
        }
        private bool _IsOpen = false;
        public bool IsOpen
        {
            get { return _IsOpen; }
            set { SetValue(ref _IsOpen, value); }
        }
        private bool _IsExist = false;

        public bool IsExist
        {
            get { return _IsExist; }
            set { SetValue(ref _IsExist, value); }
        }
        public override string ToString()
        {
            return _PortName ?? "";
        }
    }
    public class SerialPortManagement : ViewModeBase
    {
        
        public delegate void DeviceChange(string addPort, string deletePort);
        public event DeviceChange? OnDeviceChanged;
        List<SerialPortStatus> allPorts { get; set; } = new List<SerialPortStatus>();
        /// <summary>
        /// Stays null if the constructor's first port query fails.
        /// </summary>
        public string[]  PortNames { get; set; }
        public SerialPortManagement()
        {
            GetAllPorts();
        }
        ~SerialPortManagement()
        {
        }
        public List<SerialPortStatus> GetAllPorts()
        {
            // If GetPortNames throws, the empty catch returns the unchanged list and leaves
            // PortNames as it was.
            try
            {
                var ports = SerialPort.GetPortNames();
                foreach (var item in allPorts)
                {
                    // Exact, case-sensitive string match, so "com3" and "COM3" would count as
                    // different ports.
                    var s = ports.FirstOrDefault(x => x.Equals(item.PortName));
                    if (s != null)
                        item.IsExist = true;
                    else
                        item.IsExist = false;
                }
                foreach(var item in ports)
                {
                    // Adds only names not yet tracked, keeping one entry per name across calls.
                    if(allPorts.FirstOrDefault(x=>x.PortName.Equals(item))== null)
                    {
                        allPorts.Add(new SerialPortStatus() { PortName = item, IsExist = true, });
                    }
                }
                PortNames = ports;
            }
            catch (Exception)
            {
               
            }
            return allPorts;
        }
    }
}
