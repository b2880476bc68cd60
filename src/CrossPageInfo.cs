/*
 * Carries one placement record: an image byte array, a page number and an integer rectangle given
 * by x, y, width and height. Code that fills the record writes the public m_ fields directly. COM
 * clients reach it through the dual interface, whose properties only read those fields.
 */
using System;

namespace TalmeVio
{
    [System.Runtime.InteropServices.InterfaceType(
        System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.Guid("CAE133DA-98B4-4328-BD95-83335A202E0F")]
    public interface ICrossPageInfo
    {
        byte[] image { get; }
        int pageNum { get; }
        int x { get; }
        int y { get; }
        int width { get; }
        int height { get; }
    }
    /// <summary>
    /// 跨页签章位置信息
    /// </summary>
    public class CrossPageInfo : ICrossPageInfo
    {
        public Byte[] m_image;
        public int m_pageNum;

        public int m_x;
        public int m_y;
        public int m_width;
        public int m_height;

        /// <summary>
        /// Returns the stored array itself, not a copy, so a caller that edits its bytes changes
        /// this record's image.
        /// </summary>
        public byte[] image
        {
            get { return m_image; }
        }
        public int pageNum
        {
            get { return m_pageNum; }
        }
        public int x
        {
            get { return m_x; }
        }
        public int y
        {
            get { return m_y; }
        }
        public int width
        {
            get { return m_width; }
        }
        public int height
        {
            get { return m_height; }
        }
    }
}
