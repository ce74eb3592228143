/*
 * Reads copies of a certificate store and either lets the user pick a signing certificate in a
 * modal list dialog or finds one by serial number. GetCertificate, FindCertificate and
 * CheckHasCertificate each go through ReadStore. GetCertificate hands its filtered collection to
 * SelectFromCollection, whose list positions match that collection's indexes.
 */
using System;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace selletia.Signer
{
    /// <summary>
    /// Finds the user's certificates in CurrentUser\My and lets the user pick one.
    /// </summary>
    public static class CertUtil
    {
        /// <summary>
        /// The tests find the certificate dialog by this window title, so changing it changes how
        /// the dialog is recognized there.
        /// </summary>
        public const string SelectTitle = "Chọn chứng thư số";

        /// <summary>
        /// Shows the certificates that have a private key in a dialog on its own STA thread and
        /// waits for it: the one picked, or null on Cancel.
        /// </summary>
        public static X509Certificate2 GetCertificate()
        {
            X509Certificate2Collection certificates = new X509Certificate2Collection();
            foreach (X509Certificate2 cert in ReadStore(StoreName.My, StoreLocation.CurrentUser))
            {
                if (cert.HasPrivateKey)
                {
                    certificates.Add(cert);
                }
            }
            X509Certificate2 selected = null;
            // The dialog needs an STA thread, which the calling thread may not be. Join blocks the
            // caller until the dialog closes, and only the lambda writes selected.
            Thread thread = new Thread(() => selected = SelectFromCollection(certificates));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return selected;
        }

        /// <summary>
        /// The certificate of CurrentUser\My with that serial number, or null.
        /// </summary>
        public static X509Certificate2 FindCertificate(string serialNumber)
        {
            foreach (X509Certificate2 cert in ReadStore(StoreName.My, StoreLocation.CurrentUser))
            {
                // Only the argument is trimmed, and the match ignores case, so " 01ab " finds a
                // certificate whose SerialNumber is "01AB"; a null serialNumber throws.
                if (string.Equals(cert.SerialNumber, serialNumber.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return cert;
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the store holds a certificate that is valid (when validOnly) and has a private
        /// key (when requirePrivateKey).
        /// </summary>
        public static bool CheckHasCertificate(StoreName storeName, StoreLocation storeLocation, bool validOnly, bool requirePrivateKey)
        {
            foreach (X509Certificate2 cert in ReadStore(storeName, storeLocation))
            {
                // Setting a flag to false drops its test: with both false, the first certificate
                // found gives true, and an empty store gives false.
                if ((!validOnly || cert.Verify()) && (!requirePrivateKey || cert.HasPrivateKey))
                {
                    return true;
                }
            }
            return false;
        }

        private static X509Certificate2Collection ReadStore(StoreName storeName, StoreLocation storeLocation)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // A copy: Mono empties store.Certificates on Close.
                return new X509Certificate2Collection(store.Certificates);
            }
            finally
            {
                store.Close();
            }
        }

        private static X509Certificate2 SelectFromCollection(X509Certificate2Collection certificates)
        {
            using (Form form = new Form())
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                foreach (X509Certificate2 cert in certificates)
                {
                    // Items are added in collection order, so a list index is also an index into
                    // certificates; the second name is the issuer's.
                    list.Items.Add(string.Format("{0} | {1} | {2:dd/MM/yyyy} - {3:dd/MM/yyyy}",
                        cert.GetNameInfo(X509NameType.SimpleName, false), cert.GetNameInfo(X509NameType.SimpleName, true), cert.NotBefore, cert.NotAfter));
                }
                if (list.Items.Count > 0)
                {
                    // Preselecting the first line lets OK or Enter pick it without a click; an
                    // empty list keeps SelectedIndex at -1.
                    list.SelectedIndex = 0;
                }
                Button ok = new Button { Text = "Đồng ý", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
                Button cancel = new Button { Text = "Hủy", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                form.Text = SelectTitle;
                form.ClientSize = new Size(520, 220);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.TopMost = true;
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // The list is added before the button panel, so docking gives the panel the bottom
                // strip and the list fills the rest.
                form.Controls.Add(list);
                form.Controls.Add(buttons);
                // Cancel, closing the window, or OK with nothing selected all give null.
                if (form.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0)
                {
                    return certificates[list.SelectedIndex];
                }
                return null;
            }
        }
    }
}
