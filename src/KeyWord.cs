
/*
 * Holds one x, y point in public fields that the filling code sets, and exposes it read-only to
 * COM clients through a dual interface.
 */
namespace TalmeVio
{
    [System.Runtime.InteropServices.InterfaceType(
        System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.Guid("A8764FD5-C45D-4D74-B668-44760C17DA01")]

    public interface IKeyWord
    {
        int x { get; }
        int y { get; }
    }

    /// <summary>
    /// 单个关键字及位置信息
    /// </summary>
    public class KeyWord : IKeyWord
    {
        /// <summary>
        /// Both coordinates stay zero until set.
        /// </summary>
        public int m_x;
        public int m_y;

        public int x
        {
            get {return m_x;}
        }
        public int y
        {
            get { return m_y; }
        }
    }
}
