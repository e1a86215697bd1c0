/*
 * Storage table names paired with the latest schema version of each. For example, studies is at
 * version 4 and projects at version 2.
 */
namespace BRASATEC.Desktop.Wpf.Capi.App.Storage
{
    public static class Names
    {
        public const string SchemaVersionsName = "schema_versions";
        public const string StudiesName = "studies";
        public const string ProjectsName = "projects";
        public const string SettingsName = "settings";

        public const int SchemaVersionsLatestVersion = 1;
        public const int StudiesLatestVersion = 4;
        public const int ProjectsLatestVersion = 2;
        public const int SettingsLatestVersion = 2;
    }
}
