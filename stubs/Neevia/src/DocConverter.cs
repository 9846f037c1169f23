// Stand-in for the Neevia document converter (its COM docConverter object), which is a converter
// program that can't be had here. Merging, copying and page counts of TIFF and PDF hand on to
// LibTiff.NET and PDFsharp; conversion turns images and plain text into TIFF or PDF pages drawn
// with System.Drawing. Other input formats are refused. Results follow the callers: 0 is success.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Neevia
{
    public interface docConverter
    {
        bool fileCopy(string source, string dest);
        bool copyFolder(string from, string to);
        bool deleteFolder(string folder);
        void setParameter(string name, string value);
        int convertFile(string file, string outputFolder, int timeoutSeconds);
        int getNumPages(string file);
        int mergeMultiplePDF(string allFiles, string dest);
        int mergeMultipleTIFF(string allFiles, string dest);
        int mergePDF(string first, string second, string dest);
        int mergeTIFF(string first, string second, string dest);
    }

    public class docConverterClass : docConverter
    {
        readonly Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool fileCopy(string source, string dest)
        {
            File.Copy(source, dest, true);
            return true;
        }

        public bool copyFolder(string from, string to)
        {
            if (!Directory.Exists(from)) return false;
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to), true);
            return true;
        }

        public bool deleteFolder(string folder)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            return true;
        }

        public void setParameter(string name, string value)
        {
            parameters[name] = value;
        }

        /// <summary>
        /// Writes NAME.pdf or NAME.tif(f) into the output folder, after DocumentOutputFormat.
        /// Returns 0 on success, 1 for a format it can't read.
        /// </summary>
        public int convertFile(string file, string outputFolder, int timeoutSeconds)
        {
            string format;
            parameters.TryGetValue("DocumentOutputFormat", out format);
            format = string.IsNullOrEmpty(format) ? "PDF" : format.ToLowerInvariant();
            // timeoutSeconds is never read here, so a conversion runs to its end however long it
            // takes. The converter this stands in for gives up after that many seconds.
            var pages = ReadPages(file);
            if (pages == null) return 1;
            string dest = Path.Combine(outputFolder, Path.GetFileNameWithoutExtension(file) + "." + format);
            if (format == "pdf") WritePdf(pages, dest); else WriteTiff(pages, dest);
            return 0;
        }

        public int getNumPages(string file)
        {
            if (IsPdf(file))
                using (var doc = PdfReader.Open(file, PdfDocumentOpenMode.Import)) return doc.PageCount;
            using (var tif = Tiff.Open(file, "r"))
                return tif == null ? 0 : tif.NumberOfDirectories();
        }

        public int mergeMultiplePDF(string allFiles, string dest)
        {
            using (var output = new PdfDocument())
            {
                foreach (var f in Split(allFiles))
                    using (var input = PdfReader.Open(f, PdfDocumentOpenMode.Import))
                        foreach (var page in input.Pages) output.AddPage(page);
                output.Save(dest);
            }
            return 0;
        }

        public int mergeMultipleTIFF(string allFiles, string dest)
        {
            var pages = new List<Bitmap>();
            foreach (var f in Split(allFiles)) pages.AddRange(ReadPages(f) ?? throw new IOException("Not an image: " + f));
            WriteTiff(pages, dest);
            return 0;
        }

        public int mergePDF(string first, string second, string dest)
        {
            return mergeMultiplePDF(first + "+" + second, dest);
        }

        public int mergeTIFF(string first, string second, string dest)
        {
            return mergeMultipleTIFF(first + "+" + second, dest);
        }

        static IEnumerable<string> Split(string files)
        {
            return files.Split(new[] { '+', '|' }, StringSplitOptions.RemoveEmptyEntries).Select(f => f.Trim());
        }

        static bool IsPdf(string file)
        {
            return string.Equals(Path.GetExtension(file), ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The pages of an image file (each TIFF frame) or of a plain text file; null for others.
        /// </summary>
        static List<Bitmap> ReadPages(string file)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (ext == ".txt") return TextPages(File.ReadAllLines(file));
            if (!new[] { ".tif", ".tiff", ".png", ".jpg", ".jpeg", ".bmp", ".gif" }.Contains(ext)) return null;
            var pages = new List<Bitmap>();
            using (var image = Image.FromFile(file))
            {
                int count = ext.StartsWith(".tif") ? image.GetFrameCount(FrameDimension.Page) : 1;
                for (int i = 0; i < count; i++)
                {
                    if (count > 1) image.SelectActiveFrame(FrameDimension.Page, i);
                    pages.Add(new Bitmap(image));
                }
            }
            return pages;
        }

        /// <summary>
        /// A4 pages at 100 dpi, 60 lines a page.
        /// </summary>
        static List<Bitmap> TextPages(string[] lines)
        {
            var pages = new List<Bitmap>();
            using (var font = new Font(FontFamily.GenericMonospace, 10f))
                for (int start = 0; start == 0 || start < lines.Length; start += 60)
                {
                    var page = new Bitmap(827, 1169);
                    page.SetResolution(100, 100);
                    using (var g = Graphics.FromImage(page))
                    {
                        g.Clear(Color.White);
                        for (int i = start; i < Math.Min(start + 60, lines.Length); i++)
                            g.DrawString(lines[i], font, Brushes.Black, 50, 50 + (i - start) * 17);
                    }
                    pages.Add(page);
                }
            return pages;
        }

        /// <summary>
        /// A multi-page black and white (CCITT G4) TIFF, the fax image form, written with
        /// LibTiff.NET: Mono's GDI+ can't add frames to a TIFF.
        /// </summary>
        /// <summary>
        /// Fax pages: one 1-bit CCITT G4 directory a page, written with LibTiff (libgdiplus can't
        /// add TIFF frames).
        /// </summary>
        static void WriteTiff(List<Bitmap> pages, string dest)
        {
            using (var tif = Tiff.Open(dest, "w"))
                for (int page = 0; page < pages.Count; page++)
                {
                    var bmp = pages[page];
                    tif.SetField(TiffTag.IMAGEWIDTH, bmp.Width);
                    tif.SetField(TiffTag.IMAGELENGTH, bmp.Height);
                    tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                    tif.SetField(TiffTag.BITSPERSAMPLE, 1);
                    tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                    tif.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
                    tif.SetField(TiffTag.ROWSPERSTRIP, bmp.Height);
                    tif.SetField(TiffTag.XRESOLUTION, (double)bmp.HorizontalResolution);
                    tif.SetField(TiffTag.YRESOLUTION, (double)bmp.VerticalResolution);
                    tif.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                    tif.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                    tif.SetField(TiffTag.PAGENUMBER, page, pages.Count);
                    var row = new byte[(bmp.Width + 7) / 8];
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        Array.Clear(row, 0, row.Length);
                        for (int x = 0; x < bmp.Width; x++)
                            if (bmp.GetPixel(x, y).GetBrightness() < 0.5f)
                                row[x / 8] |= (byte)(0x80 >> (x % 8));
                        tif.WriteScanline(row, y);
                    }
                    tif.WriteDirectory();
                }
        }

        static void WritePdf(List<Bitmap> pages, string dest)
        {
            using (var pdf = new PdfDocument())
            {
                foreach (var bmp in pages)
                {
                    var png = new MemoryStream();
                    bmp.Save(png, ImageFormat.Png);
                    png.Position = 0;
                    var image = XImage.FromStream(png);
                    var page = pdf.AddPage();
                    page.Width = XUnit.FromPoint(image.PointWidth);
                    page.Height = XUnit.FromPoint(image.PointHeight);
                    using (var g = XGraphics.FromPdfPage(page)) g.DrawImage(image, 0, 0);
                }
                pdf.Save(dest);
            }
        }
    }
}
