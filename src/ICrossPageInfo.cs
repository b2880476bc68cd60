using System;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    /// <summary>
    /// 签章调用指定印章接口
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [Guid("CAE133DA-98B4-4328-BD95-83335A202E0F")]
    public interface ICrossPageInfo
    {
        /// <summary>
        /// 印章图片信息
        /// </summary>
        byte[] image { get; }

        /// <summary>
        /// 页码
        /// </summary>
        int pageNum { get; }

        /// <summary>
        /// 从0起
        /// </summary>
        int x { get; }
        /// <summary>
        /// 从0起
        /// </summary>
        int y { get; }
        /// <summary>
        /// 印章图片中截取的宽度
        /// </summary>
        int width { get; }
        /// <summary>
        /// 印章图片中截取的高度
        /// </summary>
        int height { get; }
    }
}
