/*
 * Models a document-wide result as a list of per-page groups, each holding a page number and a
 * list of points. COM clients read these nested lists as arrays, so every read copies them into
 * fresh arrays.
 */
using System.Collections.Generic;

namespace TalmeVio
{
    [System.Runtime.InteropServices.InterfaceType(
        System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.Guid("2467979F-9384-49C7-9390-0DED769077A4")]

    public interface IKeyWordInDoc
    {
        IKeyWordInPage[] keywordInPage { get; }
    }

    [System.Runtime.InteropServices.InterfaceType(
        System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
    [System.Runtime.InteropServices.Guid("A077862C-5B68-42B0-AD2F-263210AD3B4E")]

    public interface IKeyWordInPage
    {
        int pageNum { get; }
        IKeyWord[] keywords { get; }
    }


    /// <summary>
    /// 多页多关键字及位置信息
    /// </summary>
    public class KeyWordInDoc : IKeyWordInDoc
    {
        public List<KeyWordInPage> m_keywordInPage;

        public IKeyWordInPage[] keywordInPage
        {
            get{
                // ToArray builds a new KeyWordInPage[] on each call, which array covariance lets
                // stand as IKeyWordInPage[]. Storing another implementation into it throws
                // ArrayTypeMismatchException, and a null list throws here.
                return m_keywordInPage.ToArray();
            }
        }
    }

    /// <summary>
    /// 单页多关键字及位置信息
    /// </summary>
    public class KeyWordInPage : IKeyWordInPage
    {
        public int m_pageNum;
        public List<KeyWord> m_keywords;

        public int pageNum
        {
            get { return m_pageNum; }
        }
        public IKeyWord[] keywords
        {
            get
            {
                return m_keywords.ToArray();
            }
        }
    }
}
