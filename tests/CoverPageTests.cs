/*
 * Tests the cover page code against tiny Word files. WriteTemplate zips a bare word/document.xml
 * into a temporary .docx. One test loads such a file and replaces placeholders in it. The other
 * gives CoverPage2Tiff an empty path and a file that is no document, and checks the error texts.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Aspose.Words;
using Xunit;

namespace BlastingFaxService.Tests
{
    public class CoverPageTests
    {
        private static string WriteTemplate(string bodyXml)
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".docx");
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("word/document.xml").Open(), Encoding.UTF8))
            {
                writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + bodyXml + "</w:body></w:document>");
            }
            return path;
        }

        [Fact]
        public void ReplaceHelperReplacesPlaceholdersSplitOverRunsAndKeepsTheirNeighbours()
        {
            // The first paragraph splits %f over two runs, with spaces kept on both sides; the
            // second has %f twice in one run, so both joining across runs and repeated matches are
            // tested.
            Document document = new Document(WriteTemplate(
                "<w:p><w:r><w:t xml:space=\"preserve\">Fax to: %</w:t></w:r><w:r><w:t>f</w:t></w:r><w:r><w:t xml:space=\"preserve\"> at %t.</w:t></w:r></w:p>" +
                "<w:p><w:r><w:t>A%fB%f</w:t></w:r></w:p>"));
            ReplaceHelper helper = new ReplaceHelper(document);
            helper.Replace("%f", "5551001");
            helper.Replace("%t", "noon");
            // Each paragraph's text ends with \r, so splitting on it gives one entry per
            // paragraph.
            string[] paragraphs = document.Sections.Single().GetText().Split('\r');
            Assert.Equal("Fax to: 5551001 at noon.", paragraphs[0]);
            Assert.Equal("A5551001B5551001", paragraphs[1]);
        }

        [Fact]
        public void CoverPage2TiffReportsMissingAndUnreadableTemplates()
        {
            CoverPageCovertor covertor = new CoverPageCovertor();
            string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tif");
            Assert.Equal("No file specified.", covertor.CoverPage2Tiff("", null, output));

            string broken = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".docx");
            File.WriteAllText(broken, "not a document");
            Assert.StartsWith("Coverpage Conversion failed: ", covertor.CoverPage2Tiff(broken, null, output));
            // A failed conversion must leave no output file behind.
            Assert.False(File.Exists(output));
        }
    }
}
