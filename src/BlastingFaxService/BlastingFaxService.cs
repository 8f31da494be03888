/*
 * Runs a Windows service that creates a FaxServiceManager on start and disposes it on stop, and
 * provides helpers that load a license key from an encrypted cache file and turn a Word or RTF
 * cover page into a fax TIFF. The license path hashes properties of the first video controller
 * into a key, decrypts the cache file with part of that key and stores one of its lines in
 * FaxUtilities.AppContext. Cover page conversion fills % field codes through ReplaceHelper,
 * renders the first page with Aspose.Words, rescales it, thresholds it to 1 bit per pixel and
 * saves a CCITT4 TIFF to a temp file. That temp file, followed by an existing fax file when one is
 * given, is then passed to the fax library's ImportFiles to produce the output file. Sender
 * details and resolution are static, so every CoverPageCovertor instance shares them, while
 * recipient fields belong to each instance.
 */
[assembly: log4net.Config.XmlConfigurator]

namespace BlastingFaxService
{
    #region Using directives

    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Management;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.ServiceProcess;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using Aspose.Words;
    using Aspose.Words.Drawing;
    using Aspose.Words.Saving;
    using DataTech.FaxManJr;
    using FaxServiceHost;
    using MySql.Data.MySqlClient;
    using log4net;

    #endregion

    public class BlastingFaxService : ServiceBase
    {
        /// <summary>
        /// Same logger name as in CoverPageCovertor, so both classes write through one log4net
        /// logger.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger("FaxServiceLog");
        private FaxServiceManager _FaxSendCtrl;
        /// <summary>
        /// Guards OnStart and OnStop, so a repeated start logs an error instead of creating a
        /// second manager, and a stop without a start does not dispose a null manager.
        /// </summary>
        private bool _ServiceRunning;
        private System.ComponentModel.IContainer components;

        public BlastingFaxService()
        {
            InitializeComponent();
        }

        public static void Main()
        {
            // ServiceBase.Run blocks and dispatches start and stop requests from the service
            // control manager to OnStart and OnStop.
            Run(new BlastingFaxService());
        }

        protected override void OnStart(String[] args)
        {
            Log.Debug("BFaxSvc OnStart()");
            if (!_ServiceRunning)
            {
                Log.Info("Start Blasting Fax Service v." + Assembly.GetExecutingAssembly().GetName().Version);
                _ServiceRunning = true;
                // The manager is created only here; OnStop disposes it and clears the field, so a
                // later start builds a fresh one.
                _FaxSendCtrl = new FaxServiceManager();
            }
            else
            {
                Log.Error("Blasting Fax Service is running");
            }
        }

        protected override void OnStop()
        {
            Log.Debug("BFaxSvc OnStop()");
            if (_ServiceRunning)
            {
                Log.Info("Terminate Blasting Fax Service()");
                _FaxSendCtrl.Dispose();
                _ServiceRunning = false;
            }
            else
            {
                Log.Error("Blasting Fax Service is not running");
            }
            // Shutting down the log4net repository closes its appenders on every stop, so log
            // calls made after this point are not written.
            Log.Logger.Repository.Shutdown();
            _FaxSendCtrl = null;
        }

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string getKey()
        {
            string adapterRAM = "";
            string adapterType = "";
            string videoProcessor = "";

            try
            {
                // Queries WMI for video controllers; the loop breaks after the first result, so
                // only one controller contributes to the key.
                ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("", "SELECT * FROM Win32_VideoController");
                foreach (ManagementObject moVideo in moSearcher.Get())
                {
                    // Any failure here, such as a property whose ToString throws, is swallowed by
                    // the empty catch and keeps whatever values were read before it.
                    adapterRAM = moVideo["AdapterRAM"].ToString();
                    adapterType = moVideo["AdapterDACType"].ToString();
                    videoProcessor = moVideo["Caption"].ToString();
                    break;
                }
            }
            catch { }

            {
                // Values are joined in the order DAC type, RAM, caption; the machine name is used
                // only when all three are empty, for example when WMI returned no controller.
                string sysKey = string.Format("{0}{1}{2}", adapterType, adapterRAM, videoProcessor);
                if (string.IsNullOrEmpty(sysKey))
                {
                    sysKey = Environment.GetEnvironmentVariable("ComputerName");
                }
                // Lower-casing before hashing makes the key independent of the letter case in
                // which WMI or the environment reports the values.
                return ComputerKey(sysKey.ToLower());
            }
        }

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static string ComputerKey(string input)
        {
            // Empty input yields an empty string instead of a hash.
            if (string.IsNullOrEmpty(input))
            {
                return "";
            }

            byte[] byteArray = new UTF8Encoding().GetBytes(input);
            HashAlgorithm algorithm = new SHA1CryptoServiceProvider();
            byteArray = algorithm.ComputeHash(byteArray, 0, byteArray.Length);
            // SHA1 produces 20 bytes, so for non-empty input the Base64 result is 28 characters,
            // which keeps Substring(0, 8) in ReadCache in range.
            return Convert.ToBase64String(byteArray);
        }

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool ReadCache()
        {
            bool LOK = false;
            // The cache file sits in a fixed subfolder of the common application data folder; if
            // that folder is missing, no license is loaded and the method returns early.
            string cachedb = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            
            cachedb = Path.Combine(cachedb, "Microsoft\\WindowsNT");
            if (Directory.Exists(cachedb) == false)
            {
                return LOK;
            }
            cachedb = Path.Combine(cachedb, "cache.db");
            string bl = "";
            // If the folder exists but cache.db does not, the StreamReader constructor throws
            // FileNotFoundException to the caller.
            using (StreamReader reader = new StreamReader(cachedb, System.Text.Encoding.UTF8))
            {
                bl = reader.ReadToEnd();
            }
            string[] l = new string[1];
            if (!string.IsNullOrEmpty(bl))
            {
              // The decryption key is the first 8 characters of the machine key from getKey, so it
              // depends on this machine's video controller or, failing that, its name.
              bl = FaxUtilities.AppContext.Decrypt(bl, getKey().Substring(0, 8));
              l = bl.Split(new string[] { "\r\n" }, StringSplitOptions.None);
              // The decrypted text is split on CRLF and must have at least 7 lines; only the third
              // line (index 2) is used, as the license key, and shorter content leaves LicenseKey
              // unchanged.
              if (l.Length >= 7)
              {
                 FaxUtilities.AppContext.LicenseKey = l[2];
                }
            }
            return LOK;
        }

        protected override void Dispose(bool disposing)
        {
            // Clears the shared AppContext before the component container and the base service are
            // disposed.
            FaxUtilities.AppContext.Clear();
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // BFaxSvc
            // 
            ServiceName = "BFaxSvc";
        }

    }

    //Cover page converter from template or document with fax field keys. Save it on user's temp folder. Convert to tiff automatically.
    public class CoverPageCovertor
    {
        private static readonly ILog Log = LogManager.GetLogger("FaxServiceLog");
        /// <summary>
        /// Page count written into the %p field: set from the fax file's page count in
        /// CoverPage2Tiff, then incremented once for the cover page, so a 3-page fax file gives %p
        /// = 4. Without a fax file it keeps its current value, 0 on a new instance, which gives %p
        /// = 1.
        /// </summary>
        private Int32 _numpages;

        public string Fullname { get; set; }

        public string Company { get; set; }

        public string FaxNumber { get; set; }

        public string Phone { get; set; }

        public string Subject { get; set; }

        public string Comments { get; set; }

        /// <summary>
        /// Sender fields are static and shared by all instances; set them before converting,
        /// because CoverPage2TiffAsp reads them when it substitutes fields.
        /// </summary>
        public static string SenderPhone { get; set; }
        public static string SenderCompany { get; set; }
        public static string SenderFaxNo { get; set; }
        public static string SenderFullname { get; set; }
        public static string SenderEmail { get; set; }
        public static string SenderWebsite { get; set; }
        public static string SenderAddress { get; set; }
        public static string SenderZip { get; set; }

        /// <summary>
        /// Only the exact lowercase string "fine" selects fine resolution in CoverPage2Tiff; null
        /// or any other value selects the lower vertical scale.
        /// </summary>
        public static string Resolution { get; set; }

        /// <summary>
        /// Convert a document (.doc, .docx, .rtf) to TIFF using Aspose and save it to specified location
        /// </summary>
        /// <param name="coverpagefile">.doc,.docx or .rtf file to be saved</param>
        /// <param name="faxfile">Original fax file placed behind the coverpage, can be null</param>
        /// <param name="outputfile">TIFF file location to save</param>
        public string CoverPage2Tiff(string coverpagefile, string faxfile, string outputfile)
        {
            Log.Debug("Coverpage to fax");
            String errMessage = "";
            bool fineRes = Resolution == "fine";
            if (coverpagefile == null || coverpagefile.Length == 0)
            {
                return "No file specified.";
            }
            // The extension is lower-cased so that .DOCX and .docx both qualify for the Aspose
            // conversion below.
            var ext = Path.GetExtension(coverpagefile).ToLower();
            if (faxfile != null && faxfile.Length > 0 && File.Exists(faxfile))
            {
                _numpages = FaxUtilities.AppContext.GetPageCount(faxfile);
            }

            // The cover page is rendered to a randomly named TIFF in the temp folder, which is
            // deleted at the end whether or not the conversion succeeded.
            var tempfile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".tif");
            // Rendering happens only for .doc, .docx and .rtf; for other extensions errMessage
            // stays empty and the merge step runs with the temp name.
            if (ext == ".doc" || ext == ".docx" || ext == ".rtf")
            {
                errMessage = CoverPage2TiffAsp(coverpagefile, tempfile, fineRes);
            }
            if (errMessage == "")
            {
                if (faxfile != null && faxfile.Length > 0 && File.Exists(faxfile))
                {
                    // The two names are joined with '+' into one argument, so ImportFiles receives
                    // the cover page first and the fax file after it.
                    string files = tempfile + "+" + faxfile;
                    errMessage = Image2Tiff(files, outputfile);
                }
                else
                {
                    errMessage = Image2Tiff(tempfile, outputfile);
                }
            }
            else
            {
                // The prefix tells callers the failure came from rendering rather than from
                // ImportFiles; an empty return means success.
                errMessage = "Coverpage Conversion failed: " + errMessage;
            }
            // The rendered cover page is in the output file now, or not needed.
            if (File.Exists(tempfile))
            {
                File.Delete(tempfile);
            }
            return errMessage;
        }

        private static Bitmap ConvertToMonochrome(Bitmap bitmap)
        {
            // Source bytes are read as 4 bytes per pixel in blue, green, red order, matching the
            // 32-bit ARGB bitmap that CoverPage2TiffAsp creates with new Bitmap(width, height).
            BitmapData bmSourceData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bitmap.PixelFormat);
            // The 1-bit bitmap copies the source DPI, so the TIFF keeps the resolution set on the
            // scaled image.
            Bitmap monochroma = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format1bppIndexed);
            BitmapData bmMonoData = monochroma.LockBits(new Rectangle(0, 0, monochroma.Width, monochroma.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
            monochroma.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    int i = y * bmSourceData.Stride + x * 4;
                    var c = System.Drawing.Color.FromArgb(Marshal.ReadByte(bmSourceData.Scan0, i + 2), Marshal.ReadByte(bmSourceData.Scan0, i + 1), Marshal.ReadByte(bmSourceData.Scan0, i));

                    // Threshold on HSL brightness (mean of the highest and lowest channel over
                    // 255): grey 160 gives about 0.627 and sets the bit, grey 150 gives about
                    // 0.588 and does not. Darker pixels keep the new bitmap's initial bits.
                    if (c.GetBrightness() > 0.6f)
                    {
                        SetIndexedPixel(x, y, bmMonoData, true);
                    }
                }
            }
            monochroma.UnlockBits(bmMonoData);
            bitmap.UnlockBits(bmSourceData);
            // The source bitmap is disposed here, so callers must not use it after passing it in;
            // the returned bitmap belongs to the caller.
            bitmap.Dispose();
            return monochroma;
        }
        
        private static void SetIndexedPixel(int x, int y, BitmapData bmData, bool value)
        {
            // Each row packs 8 pixels per byte, most significant bit first. For example, x = 10
            // uses byte 1 of the row with mask 0x80 >> 2 = 0x20.
            int index = y * bmData.Stride + (x >> 3);
            byte p = Marshal.ReadByte(bmData.Scan0, index);
            byte mask = (byte)(0x80 >> (x & 0x7));

            if (value)
            {
                p |= mask;
            }
            else
            {
                p &= Convert.ToByte(Math.Pow(mask, 0xff));
            }
            Marshal.WriteByte(bmData.Scan0, index, p);
        }

        private static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            // Linear search of the installed GDI+ encoders by MIME type; returns null when none
            // matches.
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                {
                    return encoders[j];
                }
            }
            return null;
        }

        /// <summary>
        /// Builds one text shape centred on the page, rotated -40 degrees in light grey, and puts a
        /// copy into the primary, first-page and even headers of every section, so it shows on each
        /// kind of page.
        /// </summary>
        private static void AddWatermark(Document doc, string text)
        {
            Shape watermark = new Shape(doc, ShapeType.TextPlainText);
            watermark.TextPath.Text = text;
            watermark.TextPath.FontFamily = "Arial";
            watermark.Width = 500;
            watermark.Height = 100;
            watermark.Rotation = -40;
            watermark.Fill.Color = Color.Gainsboro;
            watermark.StrokeColor = Color.Gainsboro;
            watermark.RelativeHorizontalPosition = RelativeHorizontalPosition.Page;
            watermark.RelativeVerticalPosition = RelativeVerticalPosition.Page;
            watermark.WrapType = WrapType.None;
            watermark.VerticalAlignment = VerticalAlignment.Center;
            watermark.HorizontalAlignment = HorizontalAlignment.Center;
            Paragraph watermarkPara = new Paragraph(doc);
            watermarkPara.AppendChild(watermark);
            foreach (Section sect in doc.Sections)
            {
                appendWatermarkHeader(watermarkPara, sect, HeaderFooterType.HeaderPrimary);
                appendWatermarkHeader(watermarkPara, sect, HeaderFooterType.HeaderFirst);
                appendWatermarkHeader(watermarkPara, sect, HeaderFooterType.HeaderEven);
            }
        }

        private static void appendWatermarkHeader(Paragraph watermarkPara, Section sect, HeaderFooterType headerType)
        {
            // A missing header of the requested type is created and added to the section first, so
            // sections without one also get the watermark.
            HeaderFooter header = sect.HeadersFooters[headerType];
            if (header == null)
            {
                header = new HeaderFooter(sect.Document, headerType);
                sect.HeadersFooters.Add(header);
            }
            // A deep clone is needed because a node can have only one parent, and the same
            // paragraph is reused for every header.
            header.AppendChild(watermarkPara.Clone(true));
        }

        private string CoverPage2TiffAsp(string coverpagefile, string outputfile, bool fineResolution = true)
        {
            string errMessage = "";
            Document wordDoc;
            try
            {
                wordDoc = new Document(coverpagefile);
                // Counts the cover page on top of any fax pages set in CoverPage2Tiff, before %p
                // is substituted.
                _numpages++;
                ReplaceHelper r = new ReplaceHelper(wordDoc);
                // Field codes are replaced one after another as literal, case-sensitive text; %d,
                // %D, %t and %T all use the same DateTime snapshot, so date and time agree.
                r.Replace("%f", FaxNumber);
                r.Replace("%r", Fullname);
                r.Replace("%y", Company);
                r.Replace("%v", Phone);
                r.Replace("%s", SenderFullname);
                r.Replace("%m", SenderCompany);
                r.Replace("%x", SenderFaxNo);
                r.Replace("%h", SenderPhone);
                r.Replace("%a", SenderAddress);
                r.Replace("%z", SenderZip);
                r.Replace("%e", SenderEmail);
                r.Replace("%w", SenderWebsite);
                DateTime now = DateTime.Now;
                r.Replace("%d", now.ToShortDateString());
                r.Replace("%D", now.ToLongDateString());
                r.Replace("%t", now.ToShortTimeString());
                r.Replace("%T", now.ToLongTimeString());
                r.Replace("%p", _numpages.ToString());
                r.Replace("%u", Subject);
                r.Replace("%o", Comments);
                ImageSaveOptions imgOpts = new ImageSaveOptions(SaveFormat.Tiff);
                imgOpts.SaveFormat = SaveFormat.Tiff;
                imgOpts.UseHighQualityRendering = true;
                imgOpts.UseAntiAliasing = true;
                imgOpts.PaperColor = Color.White;
                // Aspose renders at 200 DPI, and the pixel size of that render is the base for the
                // scaling below.
                imgOpts.Resolution = 200;
                Bitmap tiff = null;
                //Get and set image codec
                ImageCodecInfo info = GetEncoderInfo("image/tiff");
                EncoderParameters encoderParams = new EncoderParameters(2);
                encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.MultiFrame);
                encoderParams.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionCCITT4);
                // With PageIndex 0 and PageCount 1, only the first page of the document is
                // rendered.
                for (int x = 0; x < 1; x++)
                {
                    imgOpts.PageIndex = x;
                    imgOpts.PageCount = 1;
                    MemoryStream ms = new MemoryStream();
                    //Save the document to stream.
                    wordDoc.Save(ms, imgOpts);
                    Image img = Image.FromStream(ms);
                    int wid = img.Width;
                    int ht = img.Height;
                    // Fine keeps nearly the full height, while standard keeps about half. For
                    // example, a 1700 x 2200 render becomes 1734 x 2156 at fine or 1734 x 1078 at
                    // standard; the width is widened by 2% in both cases.
                    if (fineResolution)
                    {
                        wid = (int)(wid * 1.02f);
                        ht = (int)(ht * 0.98f);
                    }
                    else
                    {
                        wid = (int)(wid * 1.02f);
                        ht = (int)(ht * 0.49f);
                    }

                    Bitmap scaledImage = new Bitmap(wid, ht);
                    // The resolution tag matches the scaled pixel size: 196 vertical DPI for fine
                    // and 98 for standard, with 204 horizontal for both.
                    if (fineResolution)
                    {
                        scaledImage.SetResolution(204, 196);
                    }
                    else
                    {
                        scaledImage.SetResolution(204, 98);
                    }

                    using (Graphics g = Graphics.FromImage(scaledImage))
                    {
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.DrawImage(img, 0, 0, scaledImage.Width, scaledImage.Height);
                        g.Dispose();
                    }
                    img.Dispose();
                    ms.Dispose();
                    if (x == 0)
                    {
                        // The first page is converted to monochrome and saved with MultiFrame and
                        // CCITT4 compression, which creates the TIFF at outputfile.
                        tiff = ConvertToMonochrome(scaledImage);
                        tiff.Save(outputfile, info, encoderParams);
                    }
                    else
                    {
                        scaledImage = ConvertToMonochrome(scaledImage);
                        encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.FrameDimensionPage);
                        tiff.SaveAdd(scaledImage, encoderParams);
                    }
                }
                wordDoc = null;
                imgOpts = null;
                if (tiff != null)
                {
                    // The Flush save flag closes the multi-frame TIFF before the bitmap is
                    // disposed.
                    encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.SaveFlag, (long)EncoderValue.Flush);
                    tiff.SaveAdd(encoderParams);
                    tiff.Dispose();
                }
            }
            catch (Exception m)
            {
                // Any exception from loading, rendering or saving comes back as the returned
                // message instead of being thrown.
                Console.Write(m.Message);
                errMessage = m.Message;
            }
            return errMessage;
        }

        private string Image2Tiff(string files, string outputfile)
        {
            String errMessage = "";
            // The Faxing instance is disposed after the import whether or not the import threw.
            Faxing fman = new Faxing();

            try
            {
                // ImportFiles receives the input name, or the '+'-joined names, and the output
                // path; the message of any exception it throws becomes the return value.
                fman.ImportFiles(files, outputfile);
            }
            catch (Exception m)
            {
                errMessage = m.Message;
                outputfile = "";
            }
            fman.Dispose(true);
            return errMessage;
        }
    }//eoc

    /// <summary>
    /// Replaces literal text in an Aspose document, even when a match spans several runs, by
    /// isolating the matched runs, writing the new text at the last one and removing them all.
    /// </summary>
    public class ReplaceHelper
    {
        private Document _mdoc;

        /// <summary>
        /// Initializes instance fields.
        /// </summary>
        /// <param name="doc">The document that must be modified.</param>
        public ReplaceHelper(Document doc)
        {
            this._mdoc = doc;
        }

        public void Replace(String oldText, String newText)
        {
            // Regex.Escape makes the search text literal, so characters with a regex meaning match
            // themselves; each match is handed to ReplacementCallback.
            _mdoc.Range.Replace(new Regex(Regex.Escape(oldText)), new ReplacementCallback(newText), false);
        }

        private class ReplacementCallback : IReplacingCallback
        {
            public ReplacementCallback(String newText)
            {
                _mnewText = newText;
            }

            ReplaceAction Aspose.Words.IReplacingCallback.Replacing(ReplacingArgs args)
            {
                Node currentNode = args.MatchNode;
                // We should only need to move across to the next node if the match does not start inside this node. That is,
                // The match does not start at 0.
                if (args.MatchOffset > 0)
                    currentNode = SplitRun((Run)currentNode, args.MatchOffset);
               
                // This array is used to store all nodes of the match for further deleting.
                ArrayList runs = new ArrayList();
                // Find all runs that belong to the current match.
                int endPos = args.Match.Value.Length;
                // Whole runs are collected while the remaining match length covers them. For
                // example, with the run "Fax: %f now" and the match "%f" at offset 5, the split
                // leaves "Fax: " and "%f now"; since 6 > 2 nothing is collected, and the run is
                // split again below. If "%" and "f" are separate runs, both are collected and
                // endPos reaches 0.
                while (endPos > 0 && currentNode != null && currentNode.GetText().Length <= endPos)
                {
                    runs.Add(currentNode);
                    endPos -= currentNode.GetText().Length;
                    do
                    {
                        // Skips siblings that are not runs, such as bookmark nodes, so only runs
                        // count toward the match length.
                        currentNode = currentNode.NextSibling;
                    } while (currentNode != null && currentNode.NodeType != NodeType.Run);
                }

                // The rest of the match ends inside this run; splitting at endPos keeps the
                // matched prefix in currentNode and moves the tail to a new run.
                if (currentNode != null && endPos > 0)
                {
                    SplitRun((Run)currentNode, endPos);
                    runs.Add(currentNode);
                }

                // Create a new DocumentBuilder to make it easier to manipulate document nodes.
                DocumentBuilder builder = new DocumentBuilder(args.MatchNode.Document as Document);
                // Writes the replacement at the last matched run; all matched runs are removed
                // afterwards, so only the new text remains.
                builder.MoveTo((Run)runs[runs.Count - 1]);
                builder.Write(_mnewText);
                
                // Now delete all runs in the sequence.
                foreach (Run run in runs)
                    run.Remove();
                // Skip tells Aspose not to apply its own replacement, because the document has
                // already been edited here.
                return ReplaceAction.Skip;
            }

            private static Run SplitRun(Run run, int position)
            {
                // The clone keeps the run's formatting for the tail, while the original keeps the
                // first position characters; for example, "%f now" split at 2 gives "%f" and "
                // now".
                Run afterRun = (Run)run.Clone(true);
                afterRun.Text = run.Text.Substring(position);
                run.Text = run.Text.Substring(0, position);
                run.ParentNode.InsertAfter(afterRun, run);
                return afterRun;
            }

            private String _mnewText;
        }
    }
}
