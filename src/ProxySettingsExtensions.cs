/*
 * Builds the request proxy from settings: System reuses the default proxy, On builds an explicit
 * one, otherwise null.
 */
using System.Net;
using IXVANOR.Cam.DataService.ValteRia.Configuration;

namespace IXVANOR.Cam.DataService.ValteRia
{
  internal static class ProxySettingsExtensions
  {
     public static IWebProxy CreateProxy(this ProxySettingsElement element)
      {

        IWebProxy proxy = null;
        if (element != null && element.Mode == ProxyMode.System)
        {

          proxy = WebRequest.DefaultWebProxy;
          // Sets credentials on the shared default proxy, so other users of it also get them.
          proxy.Credentials = CredentialCache.DefaultCredentials;
        }
        if (element != null && element.Mode == ProxyMode.On)
        {

          // False disables local bypass, so local addresses also go through this proxy.
          proxy = new WebProxy(element.Address, false)
          {
            UseDefaultCredentials = false,
            Credentials = new NetworkCredential(element.Username, element.Password, element.Domain)
          };
        }
        return proxy;
      }
  }
}
