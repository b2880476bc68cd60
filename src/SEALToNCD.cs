/*
 * SignatureFieldInfo stores SignatureField entries in the order they are added and reads them back
 * through 1-based accessors. Each accessor checks the number against the list count and returns a
 * sentinel when it is out of range: -1 for numeric results and null for strings and arrays.
 * ErrorCode starts at ERRCODE_FAILED and changes only when a caller uses its setter. SESealManager
 * recognises three fixed sub-filter names.
 */
namespace TalmeVio
{
    [System.Runtime.InteropServices.ComVisible(false)]
    public class SignatureFieldInfo : ISignatureFieldInfo
    {
        private System.Collections.Generic.List<SignatureField> m_fieldLst;
        private int m_errorCode;

        /// <summary>
        /// These are readonly instance fields rather than constants, so they are read through an
        /// instance.
        /// </summary>
        public readonly int ERRCODE_SUCCEEDED = 0;
        public readonly int ERRCODE_FAILED = -1;

        //保存最后一次错误码
        public int ErrorCode
        {
            get { return m_errorCode; }
            set { m_errorCode = value; }
        }
        public SignatureFieldInfo()
        {
            m_fieldLst = new System.Collections.Generic.List<SignatureField>();
            // The error code reports failure until a caller explicitly sets it.
            m_errorCode = ERRCODE_FAILED;
        }

        public void Add(SignatureField field)
        {
            // No null or duplicate check is made, and the order of calls sets each field's number.
            m_fieldLst.Add(field);
        }

        public int GetSignFieldCount()
        {
            return m_fieldLst.Count;
        }

        /// <summary>
        /// With three fields added, fieldNum 1 reads list index 0 and fieldNum 3 reads index 2.
        /// Values 0 and 4 both return -1.
        /// </summary>
        public int GetSignFieldPageNum(int fieldNum)
        {
            int lstSize = m_fieldLst.Count;
            if (fieldNum < 1 || fieldNum > lstSize)
            {
                return -1;
            }

            return m_fieldLst[fieldNum - 1].pageNum;
        }

        public string GetSignFieldName(int fieldNum)
        {
            int lstSize = m_fieldLst.Count;
            if (fieldNum < 1 || fieldNum > lstSize)
            {
                return null;
            }
            return m_fieldLst[fieldNum - 1].name;
        }

        public float GetXPosition(int fieldNum)
        {
            int lstSize = m_fieldLst.Count;
            if (fieldNum < 1 || fieldNum > lstSize)
            {
                return -1;
            }
            return m_fieldLst[fieldNum - 1].xPos;
        }

        public float GetYPosition(int fieldNum)
        {
            int lstSize = m_fieldLst.Count;
            if (fieldNum < 1 || fieldNum > lstSize)
            {
                return -1;
            }
            return m_fieldLst[fieldNum - 1].yPos;
        }

        public float GetWidth(int fieldNum)
        {
            int lstSize = m_fieldLst.Count;
            if (fieldNum < 1 || fieldNum > lstSize)
            {
                return -1;
            }
            return m_fieldLst[fieldNum - 1].width;
        }
        public float GetHeight(int fieldNum)
        {
            int lstSize = m_fieldLst.Count;
            if (fieldNum < 1 || fieldNum > lstSize)
            {
                return -1;
            }
            return m_fieldLst[fieldNum - 1].height;
        }

        public string GetReason(int fieldNum)
        {
            int lstSize = m_fieldLst.Count;
            if (fieldNum < 1 || fieldNum > lstSize)
            {
                return null;
            }
            return m_fieldLst[fieldNum - 1].reason;
        }
        public int[] GetByteRange(int fieldNum)
        {
            int lstSize = m_fieldLst.Count;
            if (fieldNum < 1 || fieldNum > lstSize)
            {
                return null;
            }
            return m_fieldLst[fieldNum - 1].byteRange;
        }
    };

    internal class SESealManager
    {

        /// <summary>
        /// Uses exact, case-sensitive string equality, so a null or differently cased name returns
        /// false.
        /// </summary>
        public static bool IsSESealSubFilter(string filter)
        {
            if (filter == "GM.eSeal")
            {
                return true;
            }
            else if (filter == "GM.sm2seal")
            {
                return true;
            }
            else if (filter == "GM.sm2seal.detached")
            {
                return true;
            }
            return false;
        }
    };
}
