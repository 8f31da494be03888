// Stand-in for the FaxMan Jr fax modem library, which is not served here. It joins image files into
// one multi-page fax TIFF, and it "sends" a fax without dialling: the fax and the modem settings it
// was given are written into the outbox folder of its port, <program folder>/Outbox/<port>/.
namespace DataTech.FaxManJr
{
    using System;
    using System.IO;
    using BitMiracle.LibTiff.Classic;

    public class Faxing
    {
        public string Port { get; set; }
        public string FaxClass { get; set; }
        public string SendBaud { get; set; }
        public string InitString { get; set; }
        public string ResetString { get; set; }
        public string SilentAT { get; set; }
        public string LocalID { get; set; }

        /// <summary>
        /// Raised with each status code of a send, as FaxUtilities.AppContext.GetFaxStatusText names them.
        /// </summary>
        public event Action<int> FaxStatus;

        /// <summary>
        /// Sends the fax file to the number and returns the result code: 0 when sent, 6 when the
        /// number is empty, 19 when the file is missing and 1003 when it is no readable TIFF.
        /// </summary>
        public int SendFax(string number, string faxFile)
        {
            Report(2);
            if (string.IsNullOrEmpty(number))
            {
                return 6;
            }
            if (!File.Exists(faxFile))
            {
                return 19;
            }
            int pages;
            using (Tiff image = Tiff.Open(faxFile, "r"))
            {
                if (image == null)
                {
                    return 1003;
                }
                pages = image.NumberOfDirectories();
            }
            Report(5);
            Report(7);
            for (int page = 0; page < pages; page++)
            {
                Report(14);
                Report(15);
            }
            string outbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Outbox", Port);
            Directory.CreateDirectory(outbox);
            string name = Path.Combine(outbox, number + "-" + DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            File.Copy(faxFile, name + ".tif");
            File.WriteAllText(name + ".txt", string.Format("Number={0}\r\nPages={1}\r\nPort={2}\r\nFaxClass={3}\r\nSendBaud={4}\r\nInitString={5}\r\nResetString={6}\r\nSilentAT={7}\r\nLocalID={8}\r\n",
                number, pages, Port, FaxClass, SendBaud, InitString, ResetString, SilentAT, LocalID));
            Report(18);
            return 0;
        }

        /// <summary>
        /// Writes the pages of the "+"-joined image files, in their order, into one bilevel
        /// multi-page TIFF. A missing or unreadable file throws.
        /// </summary>
        public void ImportFiles(string files, string outputFile)
        {
            string[] names = files.Split('+');
            using (Tiff output = Tiff.Open(outputFile, "w"))
            {
                foreach (string name in names)
                {
                    if (!File.Exists(name))
                    {
                        throw new FileNotFoundException("Image file not found: " + name, name);
                    }
                    using (Tiff input = Tiff.Open(name, "r"))
                    {
                        if (input == null)
                        {
                            throw new IOException("Error reading image file: " + name);
                        }
                        do
                        {
                            CopyPage(input, output);
                        } while (input.ReadDirectory());
                    }
                }
            }
        }

        public void Dispose(bool disposing)
        {
            FaxStatus = null;
        }

        private void Report(int status)
        {
            Action<int> handler = FaxStatus;
            if (handler != null)
            {
                handler(status);
            }
        }

        private static void CopyPage(Tiff input, Tiff output)
        {
            int width = input.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int height = input.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            FieldValue[] xres = input.GetField(TiffTag.XRESOLUTION);
            FieldValue[] yres = input.GetField(TiffTag.YRESOLUTION);
            int[] raster = new int[width * height];
            if (!input.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
            {
                throw new IOException("Error reading image file: " + input.FileName());
            }
            output.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            output.SetField(TiffTag.IMAGEWIDTH, width);
            output.SetField(TiffTag.IMAGELENGTH, height);
            output.SetField(TiffTag.BITSPERSAMPLE, 1);
            output.SetField(TiffTag.SAMPLESPERPIXEL, 1);
            output.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
            output.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
            output.SetField(TiffTag.ROWSPERSTRIP, height);
            output.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            output.SetField(TiffTag.XRESOLUTION, xres == null ? 204f : xres[0].ToFloat());
            output.SetField(TiffTag.YRESOLUTION, yres == null ? 196f : yres[0].ToFloat());
            byte[] row = new byte[(width + 7) / 8];
            for (int y = 0; y < height; y++)
            {
                Array.Clear(row, 0, row.Length);
                for (int x = 0; x < width; x++)
                {
                    int pixel = raster[y * width + x];
                    if (Tiff.GetR(pixel) + Tiff.GetG(pixel) + Tiff.GetB(pixel) < 384)
                    {
                        row[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                }
                output.WriteScanline(row, y);
            }
            output.WriteDirectory();
        }
    }
}
