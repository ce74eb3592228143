using System.IO;
using System.Security.Cryptography.X509Certificates;
using selletia.Signer.Models;

namespace selletia.Signer
{
    /// <summary>
    /// Signs a document file with a certificate. For(path) picks the signer by the file's
    /// extension.
    /// </summary>
    public abstract class DocumentSigner
    {
        /// <summary>
        /// A PDF signer for .pdf, an Office signer for .docx and .xlsx, null for anything else.
        /// </summary>
        public static DocumentSigner For(string filePath)
        {
            switch (Path.GetExtension(filePath).ToLowerInvariant())
            {
                case ".pdf":
                    return new PdfDocumentSigner();
                case ".docx":
                case ".xlsx":
                    return new OfficeDocumentSigner();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes to output a copy of input signed as a whole with cert.
        /// </summary>
        public abstract void Sign(string input, string output, X509Certificate2 cert);

        /// <summary>
        /// Signs with a visible signature in rectangle where the format has one, and sets the
        /// rectangle's TokenInfo from cert. Formats without one sign as a whole.
        /// </summary>
        public virtual void Sign(string input, string output, X509Certificate2 cert, ref SignatureRectangle rectangle)
        {
            Sign(input, output, cert);
            rectangle.TokenInfo = cert.Subject;
        }
    }
}
