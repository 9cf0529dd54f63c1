/*
 * Chooses the proxy: none, an explicit configured one, or the system default.
 */
namespace IXVANOR.Cam.DataService.ValteRia.Configuration
{
  public enum ProxyMode
  {
    Off,
    On,
    System
  }
}
