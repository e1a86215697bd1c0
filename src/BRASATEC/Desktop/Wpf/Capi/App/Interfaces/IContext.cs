/*
 * Device, app version, settings and path information, plus the currently running study, which
 * callers may replace.
 */
using BRASATEC.Desktop.Wpf.Capi.App.Models.Domain;
using System;
using System.Collections.Generic;

namespace BRASATEC.Desktop.Wpf.Capi.App.Interfaces
{
    interface IContext
    {
        string OSName { get; }
        string OSVersion { get; }
        string AppVersion { get; }
        IReadOnlyList<string> SupportedAbis { get; }
        Settings Settings { get; }
        IProvidePaths PathsProvider { get; }
        Study RunningStudy { get; set; }

        string GetCapiUrl(Uri uri);
    }
}
