/*
 * Declares how signature fields are read from a PDF given as a path or as bytes, each with a
 * password, and the shape of the field data returned. Because SignatureField is hidden from COM,
 * ISignatureFieldInfo exposes the same data through per-index getters, and its ErrorCode can be
 * read by COM clients but set only from managed code.
 */
using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    [Guid("A3043D73-9465-4A81-9705-24305484EEE7")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISignatureDetector
    {
        ISignatureFieldInfo GetSignatureFieldInfo(string path, string pwd);
        ISignatureFieldInfo GetSignatureFieldInfoFromBinary(byte[] fileBytes, string pwd);
    }

    [ComVisible(false)]
    public struct SignatureField
    {
        public int pageNum;

        public string name;

        public float xPos;

        public float yPos;

        public float width;

        public float height;

        public string reason;

        /// <summary>
        /// In the PDF format a signature's ByteRange lists offset and length pairs of the signed
        /// bytes, usually two pairs on either side of the signature contents.
        /// </summary>
        public int[] byteRange;
    }

    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("F0892648-02A0-424D-BDAC-1311F2B4626B")]
    public interface ISignatureFieldInfo
    {
        int ErrorCode { get; [ComVisible(false)] set; }

        int GetSignFieldCount();
        /// <summary>
        /// fieldNum picks the same field in every getter, so one index read from each getter
        /// describes a single field.
        /// </summary>
        int GetSignFieldPageNum(int fieldNum);
        string GetSignFieldName(int fieldNum);
        float GetXPosition(int fieldNum);

        float GetYPosition(int fieldNum);

        float GetWidth(int fieldNum);

        float GetHeight(int fieldNum);

        string GetReason(int fieldNum);

        int[] GetByteRange(int fieldNum);
    }
}
