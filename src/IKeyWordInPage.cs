/*
 * Dual COM interface pairing a page number with that page's array of IKeyWord positions.
 */
using System;
using System.Runtime.InteropServices;


namespace TalmeVio
{
    [Guid("A077862C-5B68-42B0-AD2F-263210AD3B4E"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IKeyWordInPage
    {
        int pageNum { get; }
        IKeyWord[] keywords { get; }
    }
}
