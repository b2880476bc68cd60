/*
 * Lists the certificates from a native store that pass a fixed match expression and lets the user
 * pick one of them. The constructor opens the store and keeps each matching certificate handle in
 * m_certs, in the same order as the list rows. It releases the rest and then closes the store, so
 * a row index is also an index into m_certs. OK records the chosen index and releases every other
 * handle, leaving the chosen one to the caller through GetSelectedCert. Cancel and the picture
 * button close with m_selIndex still -1, so Dispose releases all handles.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(false)]
    public partial class CertSelectForm : Form
    {
        /// <summary>
        /// The byte[] string arguments of these imports are passed as raw bytes, so callers build
        /// them with Utf8Encode, which adds the terminating zero byte.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertOpenStore", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertOpenStore(int type, [MarshalAs(UnmanagedType.LPArray)]byte[] name);

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertCloseStore", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertCloseStore(IntPtr store);

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetStoreCertCount", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetStoreCertCount(IntPtr store);

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetStoreCert", CallingConvention = CallingConvention.StdCall)]
        internal static extern IntPtr WeltanoPKICertGetStoreCert(IntPtr store, int index);

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertMatch", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertMatch(IntPtr hCert, [MarshalAs(UnmanagedType.LPArray)]byte[] expr);

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetCertStringAttribute", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetCertStringAttribute(IntPtr hCert, int attrId, out IntPtr value);

        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertGetCertIntegerAttribute", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertGetCertIntegerAttribute(IntPtr hCert, int attrId, out int value);

        /// <summary>
        /// Without an EntryPoint, the export is looked up by the method name itself.
        /// </summary>
        [DllImport("WELTANO_CRYPTO_UI.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int WeltanoPKIUIDisplayCert(IntPtr parent, IntPtr cert);

        /// <summary>
        /// Each handle from WeltanoPKICertGetStoreCert is released here: rejected ones in
        /// InitListView, unselected ones on OK, and all of them in Dispose when no choice was
        /// confirmed.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", EntryPoint = "WeltanoPKICertFreeCert", CallingConvention = CallingConvention.StdCall)]
        internal static extern int WeltanoPKICertFreeCert(IntPtr hCert);


        /// <summary>
        /// Stays -1 until OK succeeds; Dispose reads it to decide whether the handles still belong
        /// to this form.
        /// </summary>
        int m_selIndex = -1;

        /// <summary>
        /// Handles of the listed certificates, kept parallel to the list view rows.
        /// </summary>
        List<IntPtr> m_certs;


        public CertSelectForm()
        {
            InitializeComponent();

            InitListView();
        }

        void InitListView()
        {
            m_certs = new List<IntPtr>();

            IntPtr userStore = WeltanoPKICertOpenStore(0, Utf8Encode("my"));

            int certCount = WeltanoPKICertGetStoreCertCount(userStore);

            // BeginUpdate holds off redrawing until EndUpdate, so the list is painted once after
            // all rows are added.
            certLstView.BeginUpdate();
            for (int i = 0; i < certCount; ++i)
            {
                IntPtr cert = WeltanoPKICertGetStoreCert(userStore, i);

                // A kept handle goes into m_certs and into the list together, so both grow in step
                // and their indices stay aligned.
                if (CheckCertValid(cert))
                {
                    m_certs.Add(cert);
                    AddToLstView(cert);
                }
                else
                {
                    WeltanoPKICertFreeCert(cert);
                }
            }
            certLstView.EndUpdate();

            // The store is closed once the loop ends; the handles kept in m_certs are released
            // separately.
            WeltanoPKICertCloseStore(userStore);

        }

        void AddToLstView(IntPtr cert)
        {
            ListViewItem item = new ListViewItem();

            item.ImageIndex = 0;

            //ISSUE_TO
            IntPtr issueToPtr;
            // Each attribute call counts as success only when it returns 1; on any other result
            // that value is not added to the row.
            if (1 == WeltanoPKICertGetCertStringAttribute(cert, 20, out issueToPtr))
            {
                item.Text = GetUtf8String(issueToPtr);
            }

            //保存颁发者
            IntPtr issuerPtr;
            if (1 == WeltanoPKICertGetCertStringAttribute(cert, 13, out issuerPtr))
            {
                item.SubItems.Add(GetUtf8String(issuerPtr));
            }

            //保存证书用途
            int certTypeBits;
            if (1 == WeltanoPKICertGetCertIntegerAttribute(cert, 6, out certTypeBits))
            {
                // The first label is shown only when some bits fall inside mask 99 and none fall
                // outside it. For example, 2 gives 2 & 99 = 2 and 2 & ~99 = 0, so the first label;
                // 4 gives 4 & 99 = 0, so the second.
                if (((certTypeBits & 99) != 0) && ((certTypeBits & ~99) == 0))
                {
                    item.SubItems.Add("签名");
                }
                else
                {
                    item.SubItems.Add("加密");
                }
            }

            //保存截止日期
            IntPtr validTimePtr;
            if (1 == WeltanoPKICertGetCertStringAttribute(cert, 31, out validTimePtr))
            {
                // A malformed time string yields DateTime.MinValue, which is then shown as its
                // short date.
                DateTime time = GetDateTime(validTimePtr);
                item.SubItems.Add(time.ToShortDateString());
            }

            certLstView.Items.Add(item);
        }

        bool CheckCertValid(IntPtr cert)
        {
            string expr = "CertType = 'Signature' && InValidity = 'True' && CheckPrivKey = 'True'";

            // The expression is sent as NUL-terminated UTF-8; any result other than 1 counts as no
            // match.
            if (1 != WeltanoPKICertMatch(cert, Utf8Encode(expr)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// m_selIndex is set only by OKBtn_Click, so this is read after the dialog returned OK;
        /// this form does not release the returned handle.
        /// </summary>
        public IntPtr GetSelectedCert()
        {
            return m_certs[m_selIndex];
        }



        static byte[] Utf8Encode(String str)
        {
            UTF8Encoding encode = new UTF8Encoding();

            // The byte count, not str.Length, sizes the buffer, because a non-ASCII character
            // takes more than one byte in UTF-8. For example, "my" needs 2 bytes plus the
            // terminator, 3 in all.
            int len = encode.GetByteCount(str);

            byte[] utf8 = new byte[len + 1];
            encode.GetBytes(str, 0, str.Length, utf8, 0);
            utf8[len] = 0; //字符串末尾添0

            return utf8;
        }

        /// <summary>
        /// Counts the bytes before the first zero byte, which is not counted; the pointer must
        /// reference a NUL-terminated buffer or the scan runs past its end.
        /// </summary>
        static int GetStringLength(IntPtr str)
        {
            int len = 0;

            while (true)
            {
                Byte byVal = Marshal.ReadByte(str, len);
                if (byVal == 0)
                {
                    break;
                }
                ++len;
            }

            return len;
        }

        /// <summary>
        /// Copies the bytes one at a time into a managed array and decodes them as UTF-8; an empty
        /// native string gives "".
        /// </summary>
        static String GetUtf8String(IntPtr str)
        {
            int len = GetStringLength(str);

            if (len == 0)
            {
                return "";
            }

            byte[] utf8 = new byte[len];
            int i;
            for (i = 0; i < len; ++i)
            {
                utf8[i] = Marshal.ReadByte(str, i);
            }

            UTF8Encoding encode = new UTF8Encoding();

            return encode.GetString(utf8);
        }

        /// <summary>
        /// Accepts only a 15-byte form: fourteen digits followed by 'Z', read as year (4 digits)
        /// and then month, day, hour, minute and second (2 each), returned as UTC. Any other
        /// length, a non-digit or a missing 'Z' gives DateTime.MinValue.
        /// </summary>
        static DateTime GetDateTime(IntPtr str)
        {
            int len = GetStringLength(str);

            if (len != 15)
            {
                return DateTime.MinValue;
            }

            char[] chars = new char[len];
            int i;
            for (i = 0; i < len - 1; ++i)
            {
                chars[i] = (char)(Marshal.ReadByte(str, i));
                if ((chars[i] > '9') || (chars[i] < '0'))
                {
                    return DateTime.MinValue;
                }
            }
            chars[len - 1] = (char)(Marshal.ReadByte(str, len - 1));
            if (chars[len - 1] != 'Z')
            {
                return DateTime.MinValue;
            }

            // The digit checks do not bound the fields, so a month of 13 or a day of 32 reaches
            // the DateTime constructor, which throws ArgumentOutOfRangeException.
            int year = Convert.ToInt32(new string(chars, 0, 4), 10);
            int month = Convert.ToInt32(new string(chars, 4, 2), 10);
            int day = Convert.ToInt32(new string(chars, 6, 2), 10);
            int hour = Convert.ToInt32(new string(chars, 8, 2), 10);
            int minute = Convert.ToInt32(new string(chars, 10, 2), 10);
            int second = Convert.ToInt32(new string(chars, 12, 2), 10);

            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
        }

        private void OKBtn_Click(object sender, EventArgs e)
        {
            if (certLstView.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先选择一张证书！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // MultiSelect is false, so SelectedIndices holds exactly one index here.
            m_selIndex = certLstView.SelectedIndices[0];

            //free all
            int i;
            // Every handle except the selected one is released here; because m_selIndex is already
            // set, Dispose later leaves the chosen handle alone.
            for (i = 0; i < m_certs.Count; i++)
            {
                //free the unselected cert
                if (m_selIndex != i)
                {
                   WeltanoPKICertFreeCert(m_certs[i]);
                }
            }

            // Setting DialogResult closes a form shown with ShowDialog and returns OK to the
            // caller.
            this.DialogResult = DialogResult.OK;
        }

        private void cancelBtn_Click(object sender, EventArgs e)
        {
            // Closing leaves m_selIndex at -1, so Dispose releases every handle.
            this.Close();
        }

        private void DisplayBtn_Click(object sender, EventArgs e)
        {
            if (certLstView.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先选择一张证书！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            int i = certLstView.SelectedIndices[0];

            // The row index picks the handle from m_certs, and IntPtr.Zero is passed as the parent
            // window.
            WeltanoPKIUIDisplayCert(IntPtr.Zero, m_certs[i]);
        }
        //切换证书按钮
        private void switchPic_Click(object sender, EventArgs e)
        {
            // Returns No to the caller without a selection; m_selIndex stays -1, so Dispose
            // releases all handles.
            this.DialogResult = DialogResult.No;
        }
    }
}
