using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace TalmeVio
{
    /// <summary>
    /// PIN dialog of a USB key (SealSelectForm.VerifyFeiTianDev): the PIN and the tries the device has left.
    /// OK and Cancel close it with that DialogResult; it can be shown again after a wrong PIN.
    /// </summary>
    [ComVisible(false), ClassInterface(ClassInterfaceType.None)]
    public class PasswordForm : Form
    {
        private Label tipLabel;
        private Label remainLabel;
        private TextBox pwdText;
        private Button OkBtn;
        private Button cancelBtn;
        private int m_remainTimes;

        public PasswordForm()
        {
            tipLabel = new Label { Text = "请输入设备密码：", Location = new Point(20, 20), AutoSize = true };
            pwdText = new TextBox { Name = "pwdText", PasswordChar = '*', Location = new Point(20, 45), Size = new Size(250, 21) };
            remainLabel = new Label { Name = "remainLabel", Location = new Point(20, 75), Size = new Size(250, 18) };
            OkBtn = new Button { Name = "OkBtn", Text = "确认", DialogResult = DialogResult.OK, Location = new Point(110, 100) };
            cancelBtn = new Button { Name = "cancelBtn", Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(195, 100) };
            Controls.AddRange(new Control[] { tipLabel, pwdText, remainLabel, OkBtn, cancelBtn });
            AcceptButton = OkBtn;
            CancelButton = cancelBtn;
            ClientSize = new Size(290, 135);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "设备密码";
        }

        /// <summary>
        /// The tries the device has left, shown under the PIN.
        /// </summary>
        public int PasswordRemainTimes
        {
            get { return m_remainTimes; }
            set
            {
                m_remainTimes = value;
                remainLabel.Text = "剩余尝试次数：" + value;
            }
        }

        public string GetPassword()
        {
            return pwdText.Text;
        }

        // Each showing starts with an empty PIN and no result (Mono keeps the last one, and then OK, being
        // no change, would not close the dialog again).
        protected override void OnVisibleChanged(EventArgs e)
        {
            if (Visible)
            {
                DialogResult = DialogResult.None;
                pwdText.Text = "";
                pwdText.Focus();
            }
            base.OnVisibleChanged(e);
        }
    }
}
