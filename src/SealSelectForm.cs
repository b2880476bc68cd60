/*
 * Collects seal images from the crypto devices a native library reports and lets the user step
 * through them with left and right arrows. All loading happens in the constructor: InitImageList
 * enumerates devices, runs the VerifyFeiTianDev password check on each, opens a seal handle and
 * turns every seal picture into an Image whose Tag holds its device handle, then ShowSeal displays
 * the current one. That Tag ties selection to cleanup: OkBtn_Click keeps the chosen image's device
 * open and frees the others, switchPic_Click sets No, and Dispose frees the device set and, unless
 * the result is OK, every tagged device.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace TalmeVio
{
    [ComVisible(false), ClassInterface(ClassInterfaceType.None)]
    public class SealSelectForm : Form
    {
        private System.ComponentModel.IContainer components;

        #region 公共方法
        /// <summary>
        /// Seal calls open a seal handle on a device handle; callers below treat only a return of 1
        /// as success.
        /// </summary>
        [DllImport("Weltano_SignSeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern IntPtr WeltanoSealCreateHandle(IntPtr handle);

        [DllImport("Weltano_SignSeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoSealFreeHandle(IntPtr handle);

        [DllImport("Weltano_SignSeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoSealGetCount(IntPtr handle, out int sealCount);

        [DllImport("Weltano_SignSeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoSealGetInfor(IntPtr handle, int index, out int sealId, out IntPtr sealName, out int sealNameLen);

        [DllImport("Weltano_SignSeal.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoSealGetPicture(IntPtr handle, int sealId, out IntPtr sealPicture, out int sealPictureLen);

        /// <summary>
        /// A device set comes from GetAllDevices, single devices are taken from it by index, and
        /// each taken device and the set are freed separately.
        /// </summary>
        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern IntPtr WeltanoPKICryptoGetAllDevices(int type, int flag);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern IntPtr WeltanoPKICryptoGetDevice(IntPtr hDeviceSet, int index);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoPKICryptoGetDeviceCount(IntPtr hDeviceSet);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoPKICryptoFreeDevices(IntPtr hDeviceSet);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoPKICryptoFreeDevice(IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoPKICryptoGetType(IntPtr hDevice);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        private static extern int WeltanoPKICryptoVerifyPwd(IntPtr hDevice, int type, [MarshalAs(UnmanagedType.LPArray)]byte[] pwd, out int retrynum);

        [DllImport("WELTANO_CRYPTO.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Winapi)]
        private static extern int WeltanoPKICryptoGetPwdRetryNum(IntPtr hDevice, int type, out int pretrynum);
        #endregion

        #region 成员变量
        private System.Windows.Forms.PictureBox sealPic;
        private System.Windows.Forms.Button OkBtn;
        private System.Windows.Forms.PictureBox leftPic;
        private System.Windows.Forms.PictureBox rightPic;
        private System.Windows.Forms.PictureBox switchPic;
        /// <summary>
        /// Index into m_images of the shown seal; the arrow handlers keep it within 0 to Count - 1.
        /// </summary>
        private int m_sealIndex;
        /// <summary>
        /// Stays IntPtr.Zero when enumeration fails, which also makes Dispose skip all device
        /// freeing.
        /// </summary>
        private IntPtr m_devices;
        /// <summary>
        /// Seal pictures in device order; each Tag is the IntPtr of its source device, so several
        /// images may share one tag.
        /// </summary>
        private List<System.Drawing.Image> m_images;
        #endregion

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The set and, without OK, every seal's device are released here; with OK the selected
            // seal's device stays with the caller and OkBtn_Click has released the others.
            if (disposing && m_devices != IntPtr.Zero)
            {
                // The HashSet drops repeated handles so a device that supplied several seals is
                // freed once; m_images is already created before m_devices can be set.
                if (DialogResult != DialogResult.OK)
                    foreach (IntPtr device in new HashSet<IntPtr>(m_images.ConvertAll(image => (IntPtr)image.Tag)))
                        WeltanoPKICryptoFreeDevice(device);
                WeltanoPKICryptoFreeDevices(m_devices);
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SealSelectForm));
            this.sealPic = new System.Windows.Forms.PictureBox();
            this.OkBtn = new System.Windows.Forms.Button();
            this.leftPic = new System.Windows.Forms.PictureBox();
            this.rightPic = new System.Windows.Forms.PictureBox();
            this.switchPic = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.sealPic)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.leftPic)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.rightPic)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.switchPic)).BeginInit();
            this.SuspendLayout();
            // 
            // sealPic
            // 
            this.sealPic.Location = new System.Drawing.Point(116, 36);
            this.sealPic.Name = "sealPic";
            this.sealPic.Size = new System.Drawing.Size(200, 200);
            this.sealPic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.sealPic.TabIndex = 0;
            this.sealPic.TabStop = false;
            // 
            // OkBtn
            // 
            this.OkBtn.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.OkBtn.Location = new System.Drawing.Point(116, 247);
            this.OkBtn.Name = "OkBtn";
            this.OkBtn.Size = new System.Drawing.Size(200, 32);
            this.OkBtn.TabIndex = 4;
            this.OkBtn.Text = "确认";
            this.OkBtn.UseVisualStyleBackColor = true;
            this.OkBtn.Click += new System.EventHandler(this.OkBtn_Click);
            // 
            // leftPic
            // 
            this.leftPic.BackColor = System.Drawing.Color.Transparent;
            this.leftPic.Cursor = System.Windows.Forms.Cursors.Hand;
            this.leftPic.Image = ((System.Drawing.Image)(resources.GetObject("leftPic.Image")));
            this.leftPic.Location = new System.Drawing.Point(54, 92);
            this.leftPic.Name = "leftPic";
            this.leftPic.Size = new System.Drawing.Size(45, 51);
            this.leftPic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.leftPic.TabIndex = 5;
            this.leftPic.TabStop = false;
            this.leftPic.Click += new System.EventHandler(this.leftPic_Click);
            // 
            // rightPic
            // 
            this.rightPic.BackColor = System.Drawing.Color.Transparent;
            this.rightPic.Cursor = System.Windows.Forms.Cursors.Hand;
            this.rightPic.Image = ((System.Drawing.Image)(resources.GetObject("rightPic.Image")));
            this.rightPic.Location = new System.Drawing.Point(335, 92);
            this.rightPic.Name = "rightPic";
            this.rightPic.Size = new System.Drawing.Size(45, 51);
            this.rightPic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.rightPic.TabIndex = 5;
            this.rightPic.TabStop = false;
            this.rightPic.Click += new System.EventHandler(this.rightPic_Click);
            // 
            // switchPic
            // 
            this.switchPic.BackColor = System.Drawing.Color.Transparent;
            this.switchPic.Cursor = System.Windows.Forms.Cursors.Hand;
            this.switchPic.Image = ((System.Drawing.Image)(resources.GetObject("switchPic.Image")));
            this.switchPic.Location = new System.Drawing.Point(355, 12);
            this.switchPic.Name = "switchPic";
            this.switchPic.Size = new System.Drawing.Size(25, 23);
            this.switchPic.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.switchPic.TabIndex = 8;
            this.switchPic.TabStop = false;
            this.switchPic.Click += new System.EventHandler(this.switchPic_Click);
            // 
            // SealSelectForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(443, 291);
            this.Controls.Add(this.switchPic);
            this.Controls.Add(this.rightPic);
            this.Controls.Add(this.leftPic);
            this.Controls.Add(this.OkBtn);
            this.Controls.Add(this.sealPic);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "SealSelectForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "印章选择";
            this.Load += new System.EventHandler(this.SealSelectForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.sealPic)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.leftPic)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.rightPic)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.switchPic)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// InitImageList must fill the list before ShowSeal reads it, and both run before the form
        /// is shown, so password prompts and the no-seal warning appear during construction.
        /// </summary>
        public SealSelectForm()
        {
            InitializeComponent();
            InitImageList();
            ShowSeal();
        }

        /// <summary>
        /// A device that fails the password check or gives no seal handle is freed and ends the
        /// whole scan, leaving only seals from earlier devices.
        /// </summary>
        private void InitImageList()
        {
            m_sealIndex = 0;
            m_images = new List<Image>();

            m_devices = WeltanoPKICryptoGetAllDevices(-1, 0);
            if (m_devices == IntPtr.Zero)
                return;

            int deviceCount = WeltanoPKICryptoGetDeviceCount(m_devices);
            for (int i = 0; i < deviceCount; i++)
            {
                IntPtr device = WeltanoPKICryptoGetDevice(m_devices, i);
                // Count before this device's seals are added; compared after the loop to tell
                // whether the device supplied any image.
                int imageCount = m_images.Count;
                if (VerifyFeiTianDev(device) == false)
                {
                    WeltanoPKICryptoFreeDevice(device);
                    return;
                }

                IntPtr handle = WeltanoSealCreateHandle(device);
                if (handle == IntPtr.Zero)
                {
                    WeltanoPKICryptoFreeDevice(device);
                    return;
                }

                int sealCount = 0;
                // Each seal is looked up by index for its id, then its picture is fetched by id; a
                // seal whose info or picture call does not return 1 is skipped and the loop goes
                // on.
                if (1 == WeltanoSealGetCount(handle, out sealCount))
                {
                    for (int index = 0; index < sealCount; index++)
                    {
                        int sealId = 0;
                        IntPtr sealName;
                        int sealNameLen = 0;
                        if (1 == WeltanoSealGetInfor(handle, index, out sealId, out sealName, out sealNameLen))
                        {
                            IntPtr sealPicture = IntPtr.Zero;
                            int sealPictureLen = 0;
                            if (1 == WeltanoSealGetPicture(handle, sealId, out sealPicture, out sealPictureLen))
                            {
                                // Copies sealPictureLen bytes from native memory one at a time; a
                                // 2048-byte picture takes 2048 ReadByte calls.
                                Byte[] png = new Byte[sealPictureLen];
                                for (int j = 0; j < sealPictureLen; j++)
                                    png[j] = Marshal.ReadByte(sealPicture, j);

                                // The stream is left open; Image.FromStream requires its stream to
                                // stay open for the lifetime of the Image.
                                MemoryStream ms = new MemoryStream(png);
                                int count = m_images.Count;
                                m_images.Add(System.Drawing.Image.FromStream(ms));
                                // The pre-Add count addresses the image just added; OkBtn_Click
                                // and Dispose read this tag back to free devices.
                                m_images[count].Tag = device;
                            }
                        }
                    }
                }

                // The seal handle is released here. The device handle stays open for OkBtn_Click
                // when it gave a seal image.
                WeltanoSealFreeHandle(handle);
                if (m_images.Count == imageCount)
                    WeltanoPKICryptoFreeDevice(device);
            }
        }

        private void ShowSeal()
        {
            // With no images it warns and leaves sealPic empty, since indexing m_images would
            // throw.
            if (m_images.Count == 0)
            {
                MessageBox.Show("没有从设备中读出印章图片，无法进行盖章操作！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            sealPic.Image = m_images[m_sealIndex];
        }

        /// <summary>
        /// With an empty list this lookup throws ArgumentOutOfRangeException; an OK result
        /// guarantees at least one image, since OkBtn_Click refuses an empty list.
        /// </summary>
        public Image GetSelectedSeal()
        {
            return m_images[m_sealIndex];
        }

        private void OkBtn_Click(object sender, EventArgs e)
        {
            if (m_images.Count == 0)
            {
                MessageBox.Show("请选择一个印章！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            //这里释放其他设备资源
            IntPtr selectedDevice = (IntPtr)m_images[m_sealIndex].Tag;
            // Tracks freed handles so a device shared by skipped seals is freed once; tags A, A, B
            // with index 0 shown skip index 1 as the selected device and free only B.
            List<IntPtr> freedDevices = new List<IntPtr>();
            for (int i = 0; i < m_images.Count; i++)
            {
                if (i == m_sealIndex)
                    continue;
                IntPtr device = (IntPtr)m_images[i].Tag;
                if (device == selectedDevice || freedDevices.Contains(device))
                    continue;
                freedDevices.Add(device);
                WeltanoPKICryptoFreeDevice(device);
            }
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Steps back one seal and undoes the step when it leaves the list: at index 0 it goes to
        /// -1, is restored to 0, and nothing is redrawn.
        /// </summary>
        private void leftPic_Click(object sender, EventArgs e)
        {
            m_sealIndex--;
            if (m_sealIndex < 0 || m_sealIndex >= m_images.Count)
                m_sealIndex++;
            else
                ShowSeal();
        }

        /// <summary>
        /// With three images at index 2 the index becomes 3, fails the Count check and returns to
        /// 2.
        /// </summary>
        private void rightPic_Click(object sender, EventArgs e)
        {
            m_sealIndex++;
            if (m_sealIndex < 0 || m_sealIndex >= m_images.Count)
                m_sealIndex--;
            else
                ShowSeal();
        }

        /// <summary>
        /// Frees nothing here; because the result is not OK, Dispose later frees every tagged
        /// device.
        /// </summary>
        private void switchPic_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.No;
        }

        /// <summary>
        /// Builds a zero-terminated UTF-8 buffer one byte longer than the encoded text: "abc" gives
        /// 4 bytes, and a two-character Chinese password gives 7.
        /// </summary>
        private static byte[] Utf8Encode(string str)
        {
            System.Text.UTF8Encoding utf8 = new System.Text.UTF8Encoding();
            int byteCount = utf8.GetByteCount(str);
            byte[] utf8_bytes = new byte[byteCount + 1];
            utf8.GetBytes(str, 0, str.Length, utf8_bytes, 0);
            utf8_bytes[byteCount] = 0;
            return utf8_bytes;
        }

        /// <summary>
        /// Only devices with type code 5 are prompted for a password, and every other type passes
        /// at once; the prompt repeats until the device accepts the password (true) or the user
        /// cancels (false).
        /// </summary>
        public static bool VerifyFeiTianDev(IntPtr device)
        {
            int type = WeltanoPKICryptoGetType(device);
            if (type == 5)
            {
                int retryTimes = 0;
                WeltanoPKICryptoGetPwdRetryNum(device, 1, out retryTimes);
                PasswordForm pwdForm = new PasswordForm();
                pwdForm.PasswordRemainTimes = retryTimes;
                while (true)
                {
                    DialogResult result = pwdForm.ShowDialog();
                    if (result == DialogResult.Cancel)
                    {
                        pwdForm.Dispose();
                        return false;
                    }

                    if (result == DialogResult.OK)
                    {
                        string pwd = pwdForm.GetPassword();
                        // An empty password is never sent to the device, so the warning shows and
                        // the dialog reopens without using an attempt.
                        if (String.IsNullOrEmpty(pwd))
                        {
                            MessageBox.Show("密码不能为空！", "警告", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            continue;
                        }

                        int nRet = 0;
                        int retryTimesLeft = 0;
                        // Only a return of 1 counts as accepted; otherwise the remaining-attempt
                        // count from the device is shown on the next prompt.
                        nRet = WeltanoPKICryptoVerifyPwd(device, 0x01, Utf8Encode(pwd), out retryTimesLeft);
                        if (nRet == 1)
                            break;

                        pwdForm.PasswordRemainTimes = retryTimesLeft;
                    }
                }

                pwdForm.Dispose();
            }

            return true;
        }

        private void SealSelectForm_Load(object sender, EventArgs e)
        {

        }
    }
}
