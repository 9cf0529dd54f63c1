/*
 * Holds the library's message texts as constants; those that contain {0} are format strings that
 * take one argument for string.Format.
 */
namespace IXVANOR.Cam.DataService.ValteRia.Properties
{
    /// <summary>
    /// The library's messages; ApiEndpointNotFound and the configuration messages take {0}.
    /// </summary>
    internal static class Resources
    {
        internal const string ApiEndpointNotFound = "The API endpoint '{0}' was not found.";

        internal const string ConfigurationNotValid = "The configuration file of '{0}' could not be opened.";

        internal const string GlobalLineConfigurationNotValid =
            "The configuration of '{0}' holds no valid 'globalLine' section.";

        internal const string InitializationFailureMessage =
            "The connection to IXVANOR GlobalLine/CloudLine could not be initialized.";
    }
}
