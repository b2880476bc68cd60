using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TalmeVio.Tests
{
    // The two dialogs (CertSelectForm, SealSelectForm with its PIN prompt PasswordForm) over the test devices,
    // driven from a timer on the UI thread while they are modal. Needs an X display (xvfb-run).
    public class DialogTests
    {
        public DialogTests()
        {
            SealTests.AddDeviceSeals(TestEnvironment.Instance);
        }

        // Runs act on every tick (on the UI thread) while the modal loops of run go on; a dialog still up
        // after 20 s is cancelled and fails the test.
        static T Drive<T>(Func<T> run, Action act)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            bool stuck = false;
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    if (DateTime.Now < end) { act(); return; }
                    stuck = true;
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.DialogResult = DialogResult.Cancel;
                };
                timer.Start();
                T result = run();
                Assert.False(stuck, "a dialog did not close");
                return result;
            }
        }

        static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

        static void Invoke(object target, string method) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { null, EventArgs.Empty });

        // A PIN prompt that is up and not yet answered.
        static PasswordForm OpenPinForm() =>
            Application.OpenForms.OfType<PasswordForm>().FirstOrDefault(f => f.Visible && f.DialogResult == DialogResult.None);

        // The library's own native declarations (the dllmap applies to TalmeVio.dll's imports).
        static object Native(Type owner, string name, params object[] args) =>
            owner.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        static string CommonName(IntPtr cert)
        {
            var args = new object[] { cert, 20, IntPtr.Zero };
            Assert.Equal(1, typeof(CertSelectForm).GetMethod("WeltanoPKICertGetCertStringAttribute", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args));
            return System.Runtime.InteropServices.Marshal.PtrToStringAnsi((IntPtr)args[2]);
        }

        [Fact]
        public void CertSelectFormListsTheStoreAndReturnsTheChosenCertificate()
        {
            TestEnvironment.Instance.ToString();
            List<string> rows = null;
            IntPtr chosen = IntPtr.Zero;
            DialogResult result = Drive(() =>
            {
                using (var form = new CertSelectForm())
                {
                    form.Shown += (s, e) =>
                    {
                        var list = (ListView)Find(form, "certLstView");
                        rows = list.Items.Cast<ListViewItem>().Select(i => i.Text).ToList();
                        list.Items[rows.IndexOf(TestEnvironment.Sm2CN)].Selected = true;
                        ((Button)Find(form, "OKBtn")).PerformClick();
                    };
                    DialogResult r = form.ShowDialog();
                    chosen = form.GetSelectedCert();
                    return r;
                }
            }, () => { });

            Assert.Equal(DialogResult.OK, result);
            Assert.Equal(new[] { TestEnvironment.RsaCN, TestEnvironment.Sm2CN }.OrderBy(x => x), rows.OrderBy(x => x));
            Assert.Equal(TestEnvironment.Sm2CN, CommonName(chosen));
        }

        [Fact]
        public void SealSelectFormAsksEachDevicesPinRefusesAWrongOneAndReturnsTheChosenSeal()
        {
            TestEnvironment.Instance.ToString();
            var remainShown = new List<string>();
            int wrongLeft = 0;
            Image chosen = null;
            DialogResult result = Drive(() =>
            {
                using (var form = new SealSelectForm())
                {
                    form.Shown += (s, e) =>
                    {
                        Invoke(form, "rightPic_Click");
                        Invoke(form, "rightPic_Click");   // no wrap-around past the last seal
                        ((Button)Find(form, "OkBtn")).PerformClick();
                    };
                    DialogResult r = form.ShowDialog();
                    chosen = form.GetSelectedSeal();
                    return r;
                }
            }, () =>
            {
                PasswordForm pin = OpenPinForm();
                if (pin == null) return;
                remainShown.Add(Find(pin, "remainLabel").Text);
                // the first device gets a wrong PIN first; every other prompt the right one
                bool wrong = remainShown.Count == 1;
                if (wrong) wrongLeft = pin.PasswordRemainTimes - 1;
                Find(pin, "pwdText").Text = wrong ? "000000" : TestEnvironment.Pin;
                ((Button)Find(pin, "OkBtn")).PerformClick();
            });

            Assert.Equal(DialogResult.OK, result);
            // two devices of type 5: one wrong and two right PINs, the retry shows the tries left
            Assert.Equal(3, remainShown.Count);
            Assert.Contains(wrongLeft.ToString(), remainShown[1]);
            // the last seal is the second device's (its picture has its own size); Tag is that device
            Assert.Equal(SealTests.Sm2SealSize, chosen.Size);
            Assert.NotEqual(IntPtr.Zero, (IntPtr)chosen.Tag);
        }

        [Fact]
        public void CancelledPinRefusesTheDevice()
        {
            TestEnvironment.Instance.ToString();
            IntPtr devices = (IntPtr)Native(typeof(SealSelectForm), "WeltanoPKICryptoGetAllDevices", -1, 0);
            IntPtr device = (IntPtr)Native(typeof(SealSelectForm), "WeltanoPKICryptoGetDevice", devices, 0);
            bool ok = Drive(() => SealSelectForm.VerifyFeiTianDev(device), () =>
            {
                PasswordForm pin = OpenPinForm();
                if (pin != null) ((Button)Find(pin, "cancelBtn")).PerformClick();
            });
            Assert.False(ok);
        }
    }
}
