/*
 * The tests drive the library's certificate dialogs without a person. Answer starts a WinForms
 * timer and then makes the blocking library call. The timer's ticks reach the test thread through
 * the message loop that the modal dialog runs. On a tick, Answer records the texts of the newest
 * open form and hands that form to the test's action, which clicks a button. Each test then checks
 * the call's result, its out values and the recorded texts.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace eDeklaracjeLibrary.Tests
{
    /// The certificate dialogs, answered as a user would: a timer on the caller's thread waits for the
    /// dialog and acts on it.
    public class DialogTests
    {
        /// Runs the call and lets user act on the dialog once it shows; gives the text of that dialog's
        /// controls, or null when none showed.
        static string Answer(Action<Form> user, Action call)
        {
            string shown = null;
            using (Timer timer = new Timer { Interval = 100 })
            {
                // This is System.Windows.Forms.Timer, whose ticks run only through a message loop.
                // While call() waits in a modal dialog, the dialog's loop delivers the ticks.
                timer.Tick += (sender, e) =>
                {
                    // No form is open yet, so the timer keeps polling every 100 ms until the
                    // dialog appears.
                    if (Application.OpenForms.Count == 0)
                        return;
                    // The timer is stopped before acting, so the test's action runs once and a
                    // later tick or a later form is left alone.
                    timer.Stop();
                    Form dialog = Application.OpenForms[Application.OpenForms.Count - 1];
                    // The texts are read before user(dialog) runs, because clicking OK or Cancel
                    // closes the dialog.
                    shown = dialog.Text + Texts(dialog.Controls);
                    user(dialog);
                };
                timer.Start();
                // If the call shows no dialog, it returns, the timer is disposed unfired and
                // Answer gives null. The last test relies on this.
                call();
            }
            return shown;
        }

        /// <summary>
        /// Recursive, so labels and buttons inside panels are included too. For a ListView it adds
        /// each row's first-column text, so the test can check which certificates were listed.
        /// </summary>
        static string Texts(Control.ControlCollection controls)
        {
            string texts = "";
            foreach (Control control in controls)
            {
                texts += "\n" + control.Text + Texts(control.Controls);
                if (control is ListView)
                    foreach (ListViewItem item in ((ListView)control).Items)
                        texts += "\n" + item.Text;
            }
            return texts;
        }

        [Fact]
        public void SelectedCertificateComesBack()
        {
            string certificate = null, name = null, details = null;
            int error = 0;
            bool result = false;
            string shown = Answer(dialog =>
            {
                // The test certificate's row, since the store holds another one as well.
                ListView list = dialog.Controls.OfType<ListView>().Single();
                // Single fails the test if no row or more than one row matches, so the click
                // always lands on the intended certificate.
                list.Items.Cast<ListViewItem>().Single(item => item.Text.Contains("CN=Jan Testowy")).Selected = true;
                // AcceptButton is the dialog's OK button, so this is what a user does to confirm
                // the choice.
                dialog.AcceptButton.PerformClick();
            }, () =>
                result = eDeklaracje_Class.SelectCertificate_(IntPtr.Zero, "Wybór certyfikatu", "Wybierz certyfikat do podpisu", out certificate, out name, out error, out details));

            Assert.True(result, details);
            Assert.Equal(TestData.Certificate.Thumbprint, certificate);
            Assert.Equal("Jan Testowy", name);
            Assert.Contains("Wybór certyfikatu", shown);
            Assert.Contains("CN=Jan Testowy", shown);
        }

        [Fact]
        public void CancelledSelectionIsE01()
        {
            string certificate = null, name = null, details = null;
            int error = 0;
            bool result = true;
            Answer(dialog => dialog.CancelButton.PerformClick(), () =>
                result = eDeklaracje_Class.SelectCertificate_(IntPtr.Zero, "Wybór certyfikatu", "", out certificate, out name, out error, out details));

            Assert.False(result);
            Assert.Equal((int)eDeklaracje_Class.EnumErrorCodes.E01_NieWybranoCertyfikatu, error);
            // On cancel the certificate out value is expected to be an empty string, not null.
            Assert.Equal("", certificate);
        }

        [Fact]
        public void CertificateDetailsAreShown()
        {
            string details = null;
            int error = 0;
            bool result = false;
            string shown = Answer(dialog => dialog.AcceptButton.PerformClick(), () =>
                result = eDeklaracje_Class.ShowCertificateDetails_(IntPtr.Zero, TestData.Certificate.Thumbprint, out error, out details));

            Assert.True(result, details);
            Assert.Contains(TestData.Certificate.Thumbprint, shown);
            Assert.Contains(TestData.Certificate.SerialNumber, shown);

            shown = Answer(dialog => dialog.AcceptButton.PerformClick(), () =>
                result = eDeklaracje_Class.ShowCertificateDetails_(IntPtr.Zero, "0000000000000000000000000000000000000000", out error, out details));
            Assert.False(result);
            Assert.Equal((int)eDeklaracje_Class.EnumErrorCodes.E02_NieZnalezionoCertyfikatu, error);
            Assert.Null(shown);
        }
    }
}
