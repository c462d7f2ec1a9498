/*
 * Checks that GetPorts puts a placeholder at Ports[0], followed by one port for each name in
 * PortNames order, and that ClearPortList empties both lists.
 */
using EcuSimulator.Utilities;
using Xunit;

namespace EcuSimulator.Tests
{
    public class ComportHandlerTests
    {
        [Fact]
        public void PortsFollowThePlaceholderInTheOrderOfTheirNames()
        {
            ComportHandler handler = new ComportHandler();
            handler.GetPorts();

            Assert.Equal(handler.PortNames.Count + 1, handler.Ports.Count);
            for (int i = 0; i < handler.PortNames.Count; i++)
                Assert.Equal(handler.PortNames[i], handler.Ports[i + 1].PortName);

            handler.ClearPortList();
            Assert.Empty(handler.Ports);
            Assert.Empty(handler.PortNames);
        }
    }
}
