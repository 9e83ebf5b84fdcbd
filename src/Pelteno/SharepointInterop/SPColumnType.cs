/*
 * Column kinds exposed to COM with implicit numbering, so Choice is 2 and DateTime is 5.
 */
using System;

namespace Pelteno.SharepointInterop
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public enum SPColumnType
    {
        SingleLineOfText = 0,
        MultipleLinesOfText,
        Choice,
        Number,
        Currency,
        DateTime
    }
}
