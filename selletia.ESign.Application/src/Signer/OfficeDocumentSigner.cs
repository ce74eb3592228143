/*
 * Signs a copy of the input package at the output path. It lists the URI of every part found and
 * passes that list and the certificate to the package signature manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography.X509Certificates;

namespace selletia.Signer
{
    /// <summary>
    /// Signs a DOCX or XLSX package over all its parts, with the certificate embedded.
    /// </summary>
    public class OfficeDocumentSigner : DocumentSigner
    {
        public override void Sign(string input, string output, X509Certificate2 cert)
        {
            // The input file is never opened for writing; an existing output file is overwritten.
            File.Copy(input, output, true);
            using (Package package = Package.Open(output, FileMode.Open, FileAccess.ReadWrite))
            {
                PackageDigitalSignatureManager signatureManager = new PackageDigitalSignatureManager(package);
                signatureManager.CertificateOption = CertificateEmbeddingOption.InSignaturePart;
                List<Uri> parts = new List<Uri>();
                foreach (PackagePart part in package.GetParts())
                {
                    parts.Add(part.Uri);
                }
                signatureManager.Sign(parts, cert);
            }
        }
    }
}
