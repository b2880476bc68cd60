/*
 * Collects signature field records through Add and returns their attributes by a 1-based field
 * number. Each getter checks the number against the current count and returns a sentinel when it
 * is out of range. The sentinel is -1 for the page number, -1.0f for position and size, and null
 * for name, reason and byte range. ErrorCode starts as ERRCODE_FAILED and is left for the code
 * that fills the list to set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using com.weltano.PDFSignAPI;

namespace TalmeVio
{
	[ComVisible(false)]
    public class SignatureFieldInfo:ISignatureFieldInfo
	{
		/// <summary>
		/// These are readonly instance fields rather than constants, so each object carries its own
		/// copy, and their values stay fixed after construction.
		/// </summary>
		public readonly int ERRCODE_SUCCEEDED = 0;
		public readonly int ERRCODE_FAILED = -1;

		List<SignatureField> m_fieldLst;

		int m_errorCode;

		public int ErrorCode
		{
			get
			{
				return m_errorCode;
			}
			set
			{
				m_errorCode = value;
			}
		}

		public SignatureFieldInfo()
		{
			m_fieldLst = new List<SignatureField>();
			m_errorCode = ERRCODE_FAILED;
		}

		public void Add(SignatureField field)
		{
			m_fieldLst.Add(field);
		}

		public int GetSignFieldCount()
		{
			return m_fieldLst.Count;
		}

		/// <summary>
		/// Field numbers start at 1: with three fields, 1 to 3 read elements 0 to 2, while 0 or 4
		/// return ERRCODE_FAILED.
		/// </summary>
		public int GetSignFieldPageNum(int fieldNum)
		{
			int num = m_fieldLst.Count;
			if (fieldNum < 1 || fieldNum > num)
			{
				return ERRCODE_FAILED;
			}

			return m_fieldLst[fieldNum - 1].pageNum;
		}

		public string GetSignFieldName(int fieldNum)
		{
			int num = m_fieldLst.Count;
			if (fieldNum < 1 || fieldNum > num)
			{
				return null;
			}

			return m_fieldLst[fieldNum - 1].name;
		}

		/// <summary>
		/// A caller cannot tell a stored -1.0f apart from the out-of-range result.
		/// </summary>
		public Single GetXPosition(int fieldNum)
		{
			int num = m_fieldLst.Count;
			if (fieldNum < 1 || fieldNum > num)
			{
				return -1.0f;
			}

			return m_fieldLst[fieldNum - 1].xPos;
		}

		public Single GetYPosition(int fieldNum)
		{
			int num = m_fieldLst.Count;
			if (fieldNum < 1 || fieldNum > num)
			{
				return -1.0f;
			}

			return m_fieldLst[fieldNum - 1].yPos;
		}

		public Single GetWidth(int fieldNum)
		{
			int num = m_fieldLst.Count;
			if (fieldNum < 1 || fieldNum > num)
			{
				return -1.0f;
			}

			return m_fieldLst[fieldNum - 1].width;
		}

		public Single GetHeight(int fieldNum)
		{
			int num = m_fieldLst.Count;
			if (fieldNum < 1 || fieldNum > num)
			{
				return -1.0f;
			}

			return m_fieldLst[fieldNum - 1].height;
		}
		public string GetReason(int fieldNum)
		{
			int num = m_fieldLst.Count;
			if (fieldNum < 1 || fieldNum > num)
			{
				return null;
			}

			return m_fieldLst[fieldNum - 1].reason;
		}
		public int[] GetByteRange(int fieldNum)
		{
			int num = m_fieldLst.Count;
			if (fieldNum < 1 || fieldNum > num)
			{
				return null;
			}
			return m_fieldLst[fieldNum - 1].byteRange;
		}
	}
}
