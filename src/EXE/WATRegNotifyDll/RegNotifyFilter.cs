/*
 * Bit flags selecting which kinds of registry change get reported.
 */
using System;

namespace GarlaRel.RegNotify
{
    [Flags]
    public enum RegNotifyFilter
    {
        None = 0,
        Name = (1 << 0),
        Attribute = (1 << 1),
        Set = (1 << 2),
        Security = (1 << 3)
    }
}
