/*
 * Holds the client identifier and shared secret as compile-time string constants.
 */
namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
  internal static class ClientCredentials
  {
    internal const string ClientId = "<client-id>";
    internal const string SharedSecret =
      "<shared-secret>";
  }
}
