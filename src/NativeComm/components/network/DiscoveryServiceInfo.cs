/*
 * Describes a discovered network service with an active flag, name, address and port, all fixed at
 * construction.
 */
namespace NativeComm.components.network {
  public class DiscoveryServiceInfo {
    public readonly bool active;
    public readonly string name;
    public readonly string address;
    public readonly int port;

    public DiscoveryServiceInfo(bool active, string name, string address, int port) {
      this.active = active;
      this.name = name;
      this.address = address;
      this.port = port;
    }
  }
}
