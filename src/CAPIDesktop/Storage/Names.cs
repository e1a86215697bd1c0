/*
 * Fixed storage names, each paired by its prefix with a constant holding that name's latest schema
 * version number.
 */
namespace CAPIDesktop.Storage
{
    /// <summary>
    /// Provides names used for storage, ie, prior to v21.53.
    /// </summary>
    public static class Names
    {
        public const string SchemaVersionsName = "schema_versions";

        public const string StudiesName = "studies";

        public const string ProjectsName = "projects";

        public const string SettingsName = "settings";

        /// <summary>
        /// The versions are independent of one another, so raising one leaves the other three at
        /// their present numbers.
        /// </summary>
        public const int SchemaVersionsLatestVersion = 1;

        public const int StudiesLatestVersion = 4;

        public const int ProjectsLatestVersion = 2;

        public const int SettingsLatestVersion = 2;
    }
}
