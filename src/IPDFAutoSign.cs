/*
 * Declares a dual COM interface for PDF signing by field name or by page rectangle, with a
 * selection mode argument, parameter setters for hash algorithm, source and destination files,
 * and, in the second form, timestamp server details, plus certificate-type filtering and an
 * error-message getter.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    [Guid("58A68B49-DFE0-4670-9CE1-66521D6F8AFA")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IPDFAutoSign
    {
        long AutoSignField(int selMode, string fieldName);

        long AutoSignPosition(int selMode, int pageNum, int xPos, int yPos, int width, int height);

        long AutoSignInitialize();

        void SetSignParameter(string hashAlgo, string srcFile, string destFile, int renderMode, bool isBGImage);

        //报时图章
        void SetSignParameter2(string hashAlgo, string srcFile, string destFile, Boolean revInfoIncludeFlag, String tsaURL,
            String tsaUsr, String tsaPwd, String tsaHashAlgo);

        string GetErrorMsg();

        void SetAllowCertType(string allowCertType);
    }
}
