using System;

namespace Quarivex.lib.lib2ch
{
    /// <summary>
    /// Kind of 2ch-style board.
    /// </summary>
    public enum Board2chType
    {
        NICH,
        OPEN2CH,
        N2CH,
        Nicovip,
        ptuna
    }
}
