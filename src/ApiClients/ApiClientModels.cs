/*
 * Holds response shapes for licensing: whether a requested module was granted, possibly view-only
 * or with an error reason, and a license scope's id with its allowed modules.
 */
using System.Collections.Generic;

namespace IXVANOR.Cam.DataService.ValteRia.ApiClients
{
    internal class LicenseGrantResponse
    {
        public string RequestedModule { get; set; }

        public bool Granted { get; set; }

        public bool IsViewOnlyGranted { get; set; }

        public GrantErrorReason? ErrorReason { get; set; }
    }

    internal class LicenseScopeResponse
    {
        public int LicenseScopeId { get; set; }
        public List<string> AllowedModules { get; set; }
    }
}
