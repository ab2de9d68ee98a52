/*
 * Picks the certificate to sign with. It filters the certificate store and, unless a single match
 * may be taken automatically, shows a modal list for the user to choose from. The dialog runs on
 * its own STA thread while the calling thread blocks in Join until the dialog closes. The caller
 * therefore gets the choice, or null, back synchronously.
 */
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using log4net;

namespace pridarix.Security
{
    public static class CertificateFactory
    {
        private static readonly ILog Log = LogManager.GetLogger("CertificateFactory");

        /// <summary>
        /// The certificate to sign with: none found -> null; with AutomaticSelection a single
        /// match is taken as it is; otherwise the user picks one (cancel -> null).
        /// </summary>
        public static X509Certificate2 SelectForSigning(CertStore.FilterOptions options)
        {
            var certificates = new CertStore(options).Filter();
            Log.Debug($"{certificates.Count} certificate(s) match");
            if (certificates.Count == 0)
                return null;
            // With AutomaticSelection and two or more matches, the dialog is still shown.
            if (options.AutomaticSelection && certificates.Count == 1)
                return certificates[0];

            // The request arrives on a server thread; the dialog gets an STA thread of its own.
            X509Certificate2 selected = null;
            // The lambda captures selected and writes it on the dialog thread; after Join returns,
            // the value is read here.
            var thread = new Thread(() =>
            {
                using (var dialog = new SelectDialog(certificates))
                {
                    if (dialog.ShowDialog() == DialogResult.OK)
                        selected = dialog.Selected;
                }
            });
            // Windows Forms dialogs need a single-threaded apartment, and the apartment state must
            // be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            Log.Debug(selected == null ? "No certificate selected" : $"Selected {selected.Subject}");
            return selected;
        }

        /// <summary>
        /// A list of the certificates (subject, issuer, expiry) with OK and Cancel.
        /// </summary>
        private class SelectDialog : Form
        {
            /// <summary>
            /// Kept so that a selected row index maps back to its certificate; rows are added in
            /// the collection's order.
            /// </summary>
            private readonly X509Certificate2Collection _certificates;
            private readonly ListView _list;

            public SelectDialog(X509Certificate2Collection certificates)
            {
                _certificates = certificates;

                Text = "Select a certificate";
                ClientSize = new Size(640, 300);
                StartPosition = FormStartPosition.CenterScreen;
                // TopMost and ShowInTaskbar keep the dialog findable, because ShowDialog is called
                // without an owner window.
                TopMost = true;
                MinimizeBox = false;
                MaximizeBox = false;
                ShowInTaskbar = true;

                var label = new Label
                {
                    Text = "Choose the certificate to sign with:",
                    Location = new Point(12, 12),
                    AutoSize = true
                };

                _list = new ListView
                {
                    View = View.Details,
                    FullRowSelect = true,
                    MultiSelect = false,
                    HideSelection = false,
                    Location = new Point(12, 36),
                    Size = new Size(616, 212),
                    Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
                };
                _list.Columns.Add("Issued to", 230);
                _list.Columns.Add("Issued by", 230);
                _list.Columns.Add("Expires", 130);
                foreach (var certificate in certificates)
                {
                    // GetNameInfo with false gives the subject's simple name, and with true the
                    // issuer's.
                    _list.Items.Add(new ListViewItem(new[]
                    {
                        certificate.GetNameInfo(X509NameType.SimpleName, false),
                        certificate.GetNameInfo(X509NameType.SimpleName, true),
                        certificate.NotAfter.ToShortDateString()
                    }));
                }
                // The first row starts selected, so OK without a click takes it; the list is never
                // empty here because zero matches return null earlier.
                _list.Items[0].Selected = true;
                // A double-click closes the dialog with OK, which returns the row under the
                // selection.
                _list.DoubleClick += (s, e) =>
                {
                    DialogResult = DialogResult.OK;
                };

                var ok = new Button
                {
                    Text = "OK",
                    DialogResult = DialogResult.OK,
                    Location = new Point(472, 260),
                    Size = new Size(75, 28),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };
                var cancel = new Button
                {
                    Text = "Cancel",
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(553, 260),
                    Size = new Size(75, 28),
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };

                Controls.AddRange(new Control[] { label, _list, ok, cancel });
                // Enter and Escape act as OK and Cancel.
                AcceptButton = ok;
                CancelButton = cancel;
            }

            /// <summary>
            /// MultiSelect is off, so there is at most one index; with no selection, this gives
            /// null even after OK.
            /// </summary>
            public X509Certificate2 Selected =>
                _list.SelectedIndices.Count == 1 ? _certificates[_list.SelectedIndices[0]] : null;
        }
    }
}
