/*
 * Output folders for both generated outputs, plus a switch that turns installer config writing on
 * or off.
 */
namespace CalbeNor.Tools.ConnectionGenerator
{
    public class ServiceDiscoveryIdentifier
    {
        public string ServicePath { get; set; }
        public string ServiceDiscoveryPath { get; set; }
        public bool GenerateServiceDiscovery { get; set; }
    }
}
