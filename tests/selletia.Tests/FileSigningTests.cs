/*
 * Signs files through the agent's SignData and SignData_SignHDDT endpoints and inspects the
 * results with iTextSharp. Request writes the file into the host folder and returns a body that
 * names its URL, so the agent downloads the file from the file host instead of receiving it
 * inline; the signed bytes come back base64-encoded in Data.Data. Pdf builds input documents,
 * Rectangle describes one visible box with a generated PNG, and SignedPdf asserts success before
 * parsing. Other tests check the refusals for Office files, an unknown type, a name that climbs
 * out of the folder, and a file that no signer takes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace selletia.Tests
{
    [Collection("Agent")]
    public class FileSigningTests
    {
        private readonly AgentRun agent;

        public FileSigningTests(AgentFixture fixture)
        {
            agent = fixture.Agent;
        }

        /// <summary>
        /// The request to sign fileName, which the file host serves with content.
        /// </summary>
        private static Dictionary<string, object> Request(string type, string fileName, byte[] content)
        {
            // CreateDirectory does nothing when the folder already exists, so every test can call
            // Request.
            Directory.CreateDirectory(Path.Combine(Stubs.HostFolder, "files"));
            File.WriteAllBytes(Path.Combine(Stubs.HostFolder, "files", Path.GetFileName(fileName)), content);
            return new Dictionary<string, object>
            {
                { "NetworkID", "NET01" }, { "OrgID", "ORG01" }, { "SolutionCode", "HDDT" }, { "UtcOffset", "7" },
                { "CertSerial", Stubs.Serial }, { "Type", type }, { "FileName", fileName },
                { "UrlFile", Stubs.HostUrl + "files/" + Path.GetFileName(fileName) },
            };
        }

        private static byte[] TwoPagePdf()
        {
            return Pdf(PageSize.A4, "Page 1", "Page 2");
        }

        /// <summary>
        /// Each string becomes one page of the given size. NewPage on the still-empty document adds
        /// no blank page, so two strings give exactly two pages. The bytes are read only after
        /// Close, which writes the end of the PDF into the stream.
        /// </summary>
        private static byte[] Pdf(iTextSharp.text.Rectangle pageSize, params string[] pages)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                Document document = new Document(pageSize);
                PdfWriter.GetInstance(document, stream);
                document.Open();
                foreach (string page in pages)
                {
                    document.NewPage();
                    document.Add(new Paragraph(page));
                }
                document.Close();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Describes one box on an A4 page of 595 × 842 points, placed from the top-left corner,
        /// with a 60 × 30 red PNG as its background. The page number is zero-based: page 0 lands on
        /// PDF page 1 below. A SignType other than DIGITAL, such as IMAGE, is a box that is not
        /// expected to add a signature.
        /// </summary>
        private static object Rectangle(int page, string signType = "DIGITAL")
        {
            string image;
            using (Bitmap bitmap = new Bitmap(60, 30))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.Red);
                bitmap.Save(stream, ImageFormat.Png);
                image = Convert.ToBase64String(stream.ToArray());
            }
            return new
            {
                DigitalSignaturePage = page, XLocation = 300, YLocation = 600, Width = 220, Height = 90, PageWidth = 595, PageHeight = 842,
                SignType = signType, ImageBase64BG = image,
                FullName = new { FlagShow = "1", Value = "Nguyễn Văn A" }, Position = new { FlagShow = "1", Value = "Giám đốc" },
                Email = new { FlagShow = "0", Value = "a@example.vn" },
            };
        }

        private static PdfReader SignedPdf(JObject answer)
        {
            // The whole answer is the assertion message, so a failed signing shows the agent's
            // error instead of a base64 parse failure.
            Assert.True((bool)answer["Success"], answer.ToString());
            return new PdfReader(Convert.FromBase64String((string)answer["Data"]["Data"]));
        }

        [Fact]
        public void PdfGetsOneVisibleSignatureForEachRectangleAndAllVerify()
        {
            Dictionary<string, object> request = Request("3", "contract.pdf", TwoPagePdf());
            // SignatureRectangle is a JSON string inside the JSON body, so the rectangles are
            // serialized twice.
            request["SignatureRectangle"] = JsonConvert.SerializeObject(new[] { Rectangle(0), Rectangle(1) });

            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", request);

            AcroFields fields = SignedPdf(answer).AcroFields;
            IList<string> names = fields.GetSignatureNames();
            Assert.Equal(2, names.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.True(fields.VerifySignature(names[i]).Verify());
                // The first entry of GetFieldPositions is the page number, so rectangle i, sent as
                // page i, is expected on PDF page i + 1.
                Assert.Equal(i + 1, (int)fields.GetFieldPositions(names[i])[0]);
            }
            // Only the second, last signature is checked for covering the whole file, because in
            // PDF each later signature appends a revision after the earlier ones.
            Assert.True(fields.SignatureCoversWholeDocument(names[1]));
            // The answer echoes the rectangles, each with TokenInfo holding the certificate
            // subject, which includes UID=MST: and the tax code.
            foreach (JToken rectangle in JArray.Parse((string)answer["Data"]["SignatureRectangle"]))
            {
                Assert.Contains("UID=MST:" + Stubs.Mst, (string)rectangle["TokenInfo"]);
            }
        }

        [Fact]
        public void RectanglesThatAreNoSignatureSignNothing()
        {
            Dictionary<string, object> request = Request("3", "picture.pdf", TwoPagePdf());
            // One DIGITAL box and one IMAGE box should give a single signature. The second
            // request, with only an IMAGE box, is expected to fail because it has nothing to sign.
            request["SignatureRectangle"] = JsonConvert.SerializeObject(new[] { Rectangle(0), Rectangle(1, "IMAGE") });
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", request);
            request["SignatureRectangle"] = JsonConvert.SerializeObject(new[] { Rectangle(0, "IMAGE") });
            JObject imageOnly = Stubs.Post(AgentRun.ServiceUrl + "SignData", request);

            AcroFields fields = SignedPdf(answer).AcroFields;
            string name = fields.GetSignatureNames().Single();
            Assert.True(fields.VerifySignature(name).Verify());
            Assert.True(fields.SignatureCoversWholeDocument(name));
            Assert.False((bool)imageOnly["Success"]);
        }

        [Fact]
        public void TheBoxKeepsItsPlaceOnAPageOfAnotherSize()
        {
            Dictionary<string, object> request = Request("3", "letter.pdf", Pdf(new iTextSharp.text.Rectangle(612, 792), "Letter"));
            request["SignatureRectangle"] = JsonConvert.SerializeObject(new[] { Rectangle(0) });

            AcroFields fields = SignedPdf(Stubs.Post(AgentRun.ServiceUrl + "SignData", request)).AcroFields;

            // 600 + 90 from the top of an 842 high page is 152 from its bottom: 143 of 792.
            float[] position = fields.GetFieldPositions(fields.GetSignatureNames()[0]);
            // Index 2 is the box's lower y. The half-point margin absorbs the rounding of 152 ×
            // 792 / 842 ≈ 142.98.
            Assert.InRange(position[2], 142.5f, 143.5f);
        }

        [Fact]
        public void SignHddtSignsAPdfWithoutRectangles()
        {
            // This endpoint takes no SignatureRectangle at all.
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData_SignHDDT", Request("3", "invoice.pdf", TwoPagePdf()));

            AcroFields fields = SignedPdf(answer).AcroFields;
            Assert.True(fields.VerifySignature(fields.GetSignatureNames()[0]).Verify());
            // Indices 1 and 3 are the field's left and right x, so a difference of zero means the
            // signature has no visible width.
            Assert.Equal(0f, fields.GetFieldPositions(fields.GetSignatureNames()[0])[3] - fields.GetFieldPositions(fields.GetSignatureNames()[0])[1]);
        }

        [Theory]
        [InlineData("1", "report.docx")]
        [InlineData("2", "sheet.xlsx")]
        public void OfficeFilesGoToTheOfficeSignerWhichMonoDoesNotImplement(string type, string fileName)
        {
            byte[] package;
            // Builds a minimal package holding one XML part. The Package is disposed before
            // ToArray so that its parts are written into the stream.
            using (MemoryStream stream = new MemoryStream())
            {
                using (Package created = Package.Open(stream, FileMode.Create))
                {
                    PackagePart part = created.CreatePart(new Uri("/doc/content.xml", UriKind.Relative), "application/xml");
                    using (StreamWriter writer = new StreamWriter(part.GetStream()))
                    {
                        writer.Write("<content>Báo cáo</content>");
                    }
                }
                package = stream.ToArray();
            }

            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", Request(type, fileName, package));

            Assert.False((bool)answer["Success"]);
            // The expected message is the default text of NotImplementedException, and the stack
            // in ErrorDetail naming OfficeDocumentSigner.Sign shows the file reached the Office
            // signer.
            Assert.Equal(new NotImplementedException().Message, (string)answer["Exception"]["ErrorMessage"]);
            Assert.Contains("OfficeDocumentSigner.Sign", (string)answer["Exception"]["ErrorDetail"]);
        }

        [Fact]
        public void ATypeOutsideTheListIsRefusedWithTheList()
        {
            // "5" is not an accepted type. The refusal message lists the accepted types, and the
            // test checks only the PDF line.
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", Request("5", "contract.pdf", TwoPagePdf()));

            Assert.False((bool)answer["Success"]);
            Assert.Contains(" + 3: Ký chứng từ PDF.", (string)answer["Exception"]["ErrorMessage"]);
        }

        [Fact]
        public void AFileNameLeavingTheTempFolderIsRefused()
        {
            // Request stores this file as evil.pdf, so the refusal comes from the FileName the
            // agent received, which resolves outside its temporary folder.
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData_SignHDDT", Request("3", "../../evil.pdf", TwoPagePdf()));

            Assert.False((bool)answer["Success"]);
            Assert.Contains("Invalid FileName.", (string)answer["Exception"]["ErrorDetail"]);
        }

        [Fact]
        public void AFileThatNoSignerTakesIsRefused()
        {
            // A one-byte file named .txt is expected to fail in every signer, which gives the
            // generic signing-error message.
            JObject answer = Stubs.Post(AgentRun.ServiceUrl + "SignData", Request("3", "notes.txt", new byte[] { 65 }));

            Assert.False((bool)answer["Success"]);
            Assert.Equal("Ký tài liệu lỗi.", (string)answer["Exception"]["ErrorMessage"]);
        }
    }
}
