/*
 * Names why a license grant fails: no free license, already granted, unknown module, user not
 * allowed, or missing session claim.
 */
namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
  internal enum GrantErrorReason
  {
    NoFreeLicenseAvailable,
    LicenseAlreadyGrantedToUser,
    UnknownModule,
    UserNotAllowedForNamedLicense,
    UserNotAllowedForPlantLicense,
    LicenseSessionMissingInClaims
  }
}
