/*
 * Dual COM interface returning document keyword results as an array of per-page IKeyWordInPage
 * entries.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("2467979F-9384-49C7-9390-0DED769077A4")]
    public interface IKeyWordInDoc
    {
        IKeyWordInPage[] keywordInPage { get; }
    }
}
