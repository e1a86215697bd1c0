/*
 * Connection kinds as combinable bit flags: Wifi is 1, Cellular 2, Lan 4, and Any is all three, 7.
 */
using System;

namespace BRASATEC.Desktop.Wpf.Capi.App.Models.Domain
{
    [Flags]
    enum NetworkConnection
    {
        None = 0,
        Wifi = 1,
        Cellular = 1 << 1,
        Lan = 1 << 2,
        Any = Wifi | Cellular | Lan
    }
}
