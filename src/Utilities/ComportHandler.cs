using System.Collections.Generic;
using System.IO.Ports;

namespace EcuSimulator.Utilities
{
    /// <summary>
    /// Lists the serial ports of the computer. Ports[0] is a placeholder that stands for the
    /// "Select Port..." entry of the connection page, so Ports[i + 1] is the port named
    /// PortNames[i].
    /// </summary>
    public class ComportHandler
    {
        public List<string> PortNames { get; } = new List<string>();
        public List<SerialPort> Ports { get; } = new List<SerialPort>();

        /// <summary>
        /// Adds the ports found now to both lists; ClearPortList empties them first for a refresh.
        /// </summary>
        public void GetPorts()
        {
            Ports.Add(new SerialPort());
            foreach (string name in SerialPort.GetPortNames())
            {
                PortNames.Add(name);
                Ports.Add(new SerialPort(name));
            }
        }

        public void ClearPortList()
        {
            PortNames.Clear();
            Ports.Clear();
        }
    }
}
