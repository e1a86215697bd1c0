/*
 * Connection kinds as combinable bit flags; Any is 1|2|4, or 7.
 */
using System;

namespace CAPIDesktop.Models.Domain
{
    [Flags]
    public enum NetworkConnection
    {
        None = 0,
        Wifi = 1,
        Cellular = 2,
        Lan = 4,
        Any = Wifi | Cellular | Lan,
    }
}
