/*
 * Dual COM interface exposing one keyword position as read-only x and y.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    [Guid("A8764FD5-C45D-4D74-B668-44760C17DA01"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IKeyWord
    {
        int x { get; }
        int y { get; }
        
    }
}
