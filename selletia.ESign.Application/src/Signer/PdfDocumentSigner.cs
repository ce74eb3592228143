/*
 * Stamps the input PDF into a new output file and reserves room for the signature. It signs every
 * other byte with a detached CMS and writes the encoded CMS into the reserved room. When a
 * SignatureRectangle is given, the PNG that DrawAppearance makes from the rectangle's image and
 * shown texts becomes the visible appearance.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.util;
using iTextSharp.text.pdf;
using selletia.Signer.Models;
using selletia.Utils;

namespace selletia.Signer
{
    /// <summary>
    /// Signs a PDF in append mode, so earlier signatures stay valid, with a detached CMS made from
    /// the certificate itself: a token's key that cannot be exported still signs.
    /// </summary>
    public class PdfDocumentSigner : DocumentSigner
    {
        // Room kept in the file for the CMS signature, in bytes.
        private const int SignatureSize = 16384;
        // Pixels per PDF point in the drawn appearance.
        private const int AppearanceScale = 3;

        public override void Sign(string input, string output, X509Certificate2 cert)
        {
            SignPdf(input, output, cert, null);
        }

        public override void Sign(string input, string output, X509Certificate2 cert, ref SignatureRectangle rectangle)
        {
            SignPdf(input, output, cert, rectangle);
            rectangle.TokenInfo = cert.Subject;
        }

        private static void SignPdf(string input, string output, X509Certificate2 cert, SignatureRectangle rectangle)
        {
            PdfReader reader = new PdfReader(input);
            using (FileStream outputStream = new FileStream(output, FileMode.Create))
            {
                // '\0' keeps the input's PDF version, and the null temp file keeps the stamping in
                // memory.
                PdfStamper stamper = PdfStamper.CreateSignature(reader, outputStream, '\0', null, true);
                PdfSignatureAppearance appearance = stamper.SignatureAppearance;
                appearance.SignDate = DateTime.Now;
                if (rectangle != null)
                {
                    // iTextSharp reads these four numbers as lower-left x, lower-left y,
                    // upper-right x and upper-right y, so XLocation 100 and Width 300 give a place
                    // 200 units wide.
                    iTextSharp.text.Rectangle place = new iTextSharp.text.Rectangle(rectangle.XLocation, rectangle.YLocation, rectangle.Width, rectangle.Height);
                    appearance.SetVisibleSignature(place, rectangle.DigitalSignaturePage, null);
                    // Layer 2 holds the drawn appearance; no other layer is drawn.
                    appearance.Acro6Layers = true;
                    // The matrix width, 0, 0, height, 0, 0 stretches the image over the whole
                    // place from the layer's origin.
                    appearance.GetLayer(2).AddImage(iTextSharp.text.Image.GetInstance(DrawAppearance(rectangle)), place.Width, 0, 0, place.Height, 0, 0);
                }
                PdfSignature signature = new PdfSignature(PdfName.AdobePpklite, PdfName.AdbePkcs7Detached);
                signature.Date = new PdfDate(appearance.SignDate);
                signature.Name = cert.GetNameInfo(X509NameType.SimpleName, false);
                appearance.CryptoDictionary = signature;
                NullValueDictionary<PdfName, int> exclusionSizes = new NullValueDictionary<PdfName, int>();
                // Contents is written as a hex string, two characters per byte plus the two angle
                // brackets: 16384 * 2 + 2 = 32770.
                exclusionSizes[PdfName.Contents] = SignatureSize * 2 + 2;
                // PreClose writes the file with this gap; afterwards RangeStream yields every byte
                // except the gap, and those bytes are what the CMS covers.
                appearance.PreClose(exclusionSizes);

                // The second argument makes the CMS detached, so the PDF bytes are hashed but not
                // embedded in it.
                SignedCms signedCms = new SignedCms(new ContentInfo(ReadAll(appearance.RangeStream)), true);
                signedCms.ComputeSignature(new CmsSigner(cert));
                byte[] encoded = signedCms.Encode();
                byte[] contents = new byte[SignatureSize];
                // The rest of contents stays zero, so the hex string exactly fills the reserved
                // gap; an encoding longer than SignatureSize makes Array.Copy throw before Close.
                Array.Copy(encoded, contents, encoded.Length);
                PdfDictionary update = new PdfDictionary();
                update.Put(PdfName.Contents, new PdfString(contents).SetHexWriting(true));
                appearance.Close(update);
            }
        }

        // RangeStream.Read answers -1, not 0, at the end.
        private static byte[] ReadAll(Stream stream)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                byte[] buffer = new byte[8192];
                int read;
                // Stopping on any value not above 0 ends the loop on both -1 and 0.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    memory.Write(buffer, 0, read);
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// The rectangle's image with the texts whose FlagShow is "1" beside it, as PNG bytes.
        /// </summary>
        private static byte[] DrawAppearance(SignatureRectangle rectangle)
        {
            string text = "";
            // Texts are stacked one per line in this order. A missing SignDes, a FlagShow other
            // than "1" or a blank value skips that line.
            foreach (SignDes des in new SignDes[] { rectangle.FullName, rectangle.Position, rectangle.WorkUnit, rectangle.Email, rectangle.TimeOfSigning })
            {
                if (des != null && CUtils.StrValue(des.FlagShow) == "1" && !CUtils.IsNullOrEmpty(des.Value))
                {
                    text += des.Value.Trim() + "\n";
                }
            }
            int width = Math.Max(1, (int)(rectangle.WidthActual * AppearanceScale));
            int height = Math.Max(1, (int)(rectangle.HeightActual * AppearanceScale));
            // With WidthActual 100 the bitmap is 300 pixels wide. When there is text, the image
            // gets the left 150 and the text the right 150; otherwise the image gets all 300.
            int imageWidth = text.Length > 0 ? width / 2 : width;
            // A FontSize1 of 0 or less falls back to 8, so the font is 24 pixels.
            float fontSize = (rectangle.FontSize1 > 0 ? rectangle.FontSize1 : 8) * AppearanceScale;
            using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font font = new Font(FontFamily.GenericSansSerif, fontSize, GraphicsUnit.Pixel))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.Transparent);
                if (!CUtils.IsNullOrEmpty(rectangle.ImageBase64BG))
                {
                    using (Image image = CUtils.Base64ToImage(rectangle.ImageBase64BG))
                    {
                        // The background image is stretched to its area without keeping its
                        // proportions.
                        graphics.DrawImage(image, new System.Drawing.Rectangle(0, 0, imageWidth, height));
                    }
                }
                graphics.DrawString(text, font, Brushes.Black, new RectangleF(imageWidth, 0, width - imageWidth, height));
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
