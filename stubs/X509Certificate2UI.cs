// Stand-in for Windows' certificate dialogs (System.Security.Cryptography.X509Certificates.X509Certificate2UI),
// which throw NotImplementedException under Mono. Built into the library only where the build does not run on
// Windows; there the system's dialogs stay. Only the two members that the library calls, in plain WinForms.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// A modal list of the certificates with the first one selected. OK gives a collection holding the
        /// selected certificate; Cancel or closing the window gives an empty one.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            list.Columns.Add("Wystawiony dla", 220);
            list.Columns.Add("Wystawiony przez", 220);
            list.Columns.Add("Ważny do", 100);
            foreach (X509Certificate2 certificate in certificates)
                list.Items.Add(new ListViewItem(new string[] { certificate.Subject, certificate.Issuer, certificate.NotAfter.ToShortDateString() }) { Tag = certificate });
            if (list.Items.Count > 0)
                list.Items[0].Selected = true;

            X509Certificate2Collection result = new X509Certificate2Collection();
            using (Form form = CreateDialog(title, message, list, true))
            {
                if (ShowDialog(form, hwndParent) == DialogResult.OK && list.SelectedItems.Count > 0)
                    result.Add((X509Certificate2)list.SelectedItems[0].Tag);
            }
            return result;
        }

        /// <summary>
        /// A modal window with the certificate's subject, issuer, serial number, validity and thumbprint.
        /// </summary>
        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
        {
            TextBox details = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            details.Text = string.Join(Environment.NewLine, new string[] {
                "Wystawiony dla: " + certificate.Subject,
                "Wystawiony przez: " + certificate.Issuer,
                "Numer seryjny: " + certificate.SerialNumber,
                "Ważny od: " + certificate.NotBefore,
                "Ważny do: " + certificate.NotAfter,
                "Odcisk palca: " + certificate.Thumbprint });

            using (Form form = CreateDialog("Certyfikat", null, details, false))
                ShowDialog(form, hwndParent);
        }

        static Form CreateDialog(string title, string message, Control content, bool withCancel)
        {
            Form form = new Form { Text = title, Width = 600, Height = 360, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = FlowDirection.RightToLeft };

            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            if (withCancel)
            {
                Button cancel = new Button { Text = "Anuluj", DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(cancel);
                form.CancelButton = cancel;
            }
            buttons.Controls.Add(ok);
            form.AcceptButton = ok;

            form.Controls.Add(content);
            if (!string.IsNullOrEmpty(message))
                form.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 36 });
            form.Controls.Add(buttons);
            return form;
        }

        // hwndParent becomes the owner where it is the handle of a window of this process.
        static DialogResult ShowDialog(Form form, IntPtr hwndParent)
        {
            return form.ShowDialog(Control.FromHandle(hwndParent));
        }
    }
}
