/*
 * Handles multi-page TIFF images through System.Drawing. It counts pages, copies a single page out
 * as a standalone image, turns a TIFF into a PDF with one page per frame using PDFsharp, and
 * merges several TIFF files into one multi-page file. Page extraction is the shared building
 * block: getTiffImage selects a frame and re-encodes it into a memory stream, so the copy no
 * longer depends on the source. Tiff2PDF calls it once per page. MergeTiffPages writes the first
 * page with the cached TIFF encoder, then appends pages through MergeOwn and MergeToOwn before a
 * final flush.
 */
using System;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using NLog;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace F2MHelper
{
    public class TiffImageSplitter 
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Filled lazily by GetImageCodecInfo and shared by all static merge calls.
        /// </summary>
        protected static ImageCodecInfo codec = null;

        /// <summary>
        /// Returns 0 on any failure, such as a missing or unreadable file; Tiff2PDF treats 0 as
        /// nothing to convert. The image is disposed in finally, releasing the lock Image.FromFile
        /// holds on the file.
        /// </summary>
        public int getPageCount(string fileName)
        {
            int pageCount = 0;
            Image tiffImage = null;
            try
            {
                tiffImage = Image.FromFile(fileName);
                pageCount = tiffImage.GetFrameCount(FrameDimension.Page);
            }
            catch (System.Exception ex)
            {
                logger.Warn("Failed to get pages count from {0}. Error: {1}", fileName, ex.Message);
            }
            finally
            {
                if (tiffImage != null)
                {
                    try
                    {
                        tiffImage.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        logger.Warn("Failed to dispose Bitmap image -- IMAGE DOSPOSE from {0}. Error: {1}",
                            fileName, ex.Message);
                    }
                }
            }
            return pageCount;
        }


        /// <summary>
        /// The caller keeps ownership of img, which is not disposed here. Returns 0 when the frame
        /// count cannot be read.
        /// </summary>
        public int getPageCount(Image img)
        {
            int pageCount = 0;
            try
            {
                pageCount = img.GetFrameCount(FrameDimension.Page);
            }
            catch (System.Exception ex)
            {
                logger.Error(Utils.FormatString("Failed to get pages count of the fax file image {0}. Error: {1}",
                    img, ex.Message));
            }
            return pageCount;
        }

        /// <summary>
        /// pageNumber is zero-based. The source file is opened and disposed on every call, so the
        /// returned page does not keep the file locked. The result is null on any failure.
        /// </summary>
        public Image getTiffImage(string sourceFile, int pageNumber)
        {
            Image retIm = null;
            Image ibrutusImage = null;
            try
            {
                ibrutusImage = Image.FromFile(sourceFile);
                retIm = getTiffImage(ibrutusImage, pageNumber);
            }
            catch (System.Exception ex)
            {
                logger.Error(Utils.FormatString("Failed to get Tiff image from the file {0}. Error: {1}",
                    sourceFile, ex.Message));
            }
            finally
            {
                if (ibrutusImage != null)
                {
                    try
                    {
                        ibrutusImage.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        logger.Warn("Failed to dispose Bitmap image -- IMAGE DOSPOSE from {0}. Error: {1}",
                            sourceFile, ex.Message);
                    }
                }
            }
            
            return retIm;
        }

        /// <summary>
        /// Selecting the frame changes the active frame of sourceImage itself, so later reads of it
        /// see that page. The memory stream is left open because GDI+ needs a stream open for the
        /// lifetime of an image loaded from it. The caller must dispose the returned image. An
        /// out-of-range page makes SelectActiveFrame throw, which is logged and gives null.
        /// </summary>
        public Image getTiffImage(Image sourceImage, int pageNumber)
        {
            MemoryStream storeMS = null;
            Image tmpImage = null;
            try
            {
                storeMS = new MemoryStream();
                Guid objGuid = sourceImage.FrameDimensionsList[0];
                FrameDimension objDimension = new FrameDimension(objGuid);
                sourceImage.SelectActiveFrame(objDimension, pageNumber);
                // PNG keeps the one frame; Mono's libgdiplus can't read back a TIFF it wrote to a stream.
                sourceImage.Save(storeMS, ImageFormat.Png);
                tmpImage = Image.FromStream(storeMS);
            }
            catch (System.Exception ex)
            {
                logger.Error(Utils.FormatString("Failed to get Tiff image from the image {0}. Error: {1}",
                    sourceImage, ex.Message));
                tmpImage = null;
            }
            return tmpImage;
        }

        #region ========================= CONVERT TIF PDF ======================

        /// <summary>
        /// Never overwrites: an existing PDF returns true at once. A missing TIFF, or one whose
        /// page count comes back as 0, returns false.
        /// </summary>
        public static bool Tiff2PDF(string tiffFilePath, string pdfFilePath)
        {
            bool result = false;
            try
            {
                if (File.Exists(pdfFilePath))
                {
                    logger.Info("File '{0}' exists. Do nothing.", pdfFilePath);
                    return true;
                }
                if (!File.Exists(tiffFilePath))
                {
                    logger.Warn("File IMAGE to convert '{0}' is not exists. Do nothing.", tiffFilePath);
                    return false;
                }

                PdfDocument pdf = new PdfDocument();
                TiffImageSplitter spliter = new TiffImageSplitter();
                int nPages = spliter.getPageCount(tiffFilePath);
                if (nPages == 0)
                {
                    logger.Warn("################    NO PAGES ########################   ##################");
                    logger.Warn("----- INNER CONVERTER FAILED to convert new file: {0}. NO PAGES. ", pdfFilePath);
                    logger.Warn("################    NO PAGES ########################   ##################");
                    return false;
                }
                else
                {
                    // Each page is loaded fresh from the file, so a 10-page TIFF is opened 10
                    // times. The PDF page takes the image's size in points, which follows its
                    // resolution. Example: 1728 pixels wide at 204 dpi gives 1728 / 204 × 72 ≈
                    // 609.9 points.
                    for (int page = 0; page < nPages; page++)
                    {
                        PdfPage pdfPage = new PdfPage();
                        Image gdiImage = spliter.getTiffImage(tiffFilePath, page);
                        // PDFsharp 6 takes the page image as a PNG stream.
                        var png = new MemoryStream();
                        gdiImage.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                        png.Position = 0;
                        XImage ximg = XImage.FromStream(png);

                        pdfPage.Width = ximg.PointWidth;
                        pdfPage.Height = ximg.PointHeight;

                        pdf.Pages.Add(pdfPage);
                        // Pages are added in order from index 0, so pdf.Pages[page] is the page
                        // just added.
                        XGraphics graph = XGraphics.FromPdfPage(pdf.Pages[page]);
                        graph.DrawImage(ximg, 0, 0);
                        ximg.Dispose();
                        gdiImage.Dispose();
                    }
                }

                pdf.Save(pdfFilePath);
                pdf.Close();
                logger.Info("INNER Converted {0} page(s) in to PDF file: {1}.", nPages, pdfFilePath);
            }
            catch (System.Exception ex)
            {
                logger.Error("INNER Failed to convert tif image to pdf. Error: '{0}'.", ex.Message);
            }

            // The outcome is judged only by whether the PDF file exists now, not by whether an
            // exception occurred; a throw before Save leaves no file and gives false.
            if (!string.IsNullOrEmpty(pdfFilePath) && File.Exists(pdfFilePath))
            {
                logger.Info("----------------  ----------------------------- -------------------");
                logger.Info("----- INNER CONVERTER succeeded to convert new file: {0}", pdfFilePath);
                logger.Info("----------------  ----------------------------- -------------------");
                result = true;
            }
            else
            {
                logger.Warn("################    ########################   ##################");
                logger.Warn("----- INNER CONVERTER FAILED to convert new file: {0}", pdfFilePath);
                logger.Warn("################    ########################   ##################");
            }
            return result;
        }

        #endregion // ========================= CONVERT TIF PDF ======================

        #region +++++++++++++++++++ Merging Tiff Files ++++++++++++++++++++

        public static int GetCountPages(FileInfo info, int defaultCount)
        {
            string path = ((info != null) ? info.FullName : null);
            return GetCountPages(path, defaultCount);
        }
        /// <summary>
        /// Falls back to defaultCount for a null, empty or missing path and when the image cannot
        /// be read; for example, GetCountPages(null, 1) returns 1. The file lock is released in
        /// finally.
        /// </summary>
        public static int GetCountPages(string path, int defaultCount)
        {
            int result = defaultCount;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return defaultCount;
            }

            Image imFromFile = null;
            try
            {
                imFromFile = Image.FromFile(path);
                result = imFromFile.GetFrameCount(FrameDimension.Page);
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to get the image pages count from file: {0}. Error: {1}.", path, ex.Message);
            }
            finally
            {
                if (imFromFile != null)
                {
                    try
                    {
                        imFromFile.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error("Finally failed (GetCountPages) to dispose tif image. Error: {0}", ex.Message);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Appends frames 1 through n-1 of source to the file DestinationImage was saved to; frame
        /// 0 must already have been written by the caller. A single-frame source adds nothing and
        /// still returns true.
        /// </summary>
        protected static bool MergeOwn(Image DestinationImage, Image source, string filename)
        {
            try
            {
                int frameCount = source.GetFrameCount(FrameDimension.Page);
                if (frameCount > 1)
                {
                    Encoder enc = Encoder.SaveFlag;
                    EncoderParameters encoderParams = new EncoderParameters(1);
                    EncoderValue fd = EncoderValue.FrameDimensionPage;
                    encoderParams.Param[0] = new EncoderParameter(enc, (int)fd);

                    for (int i = 1; i < frameCount; i++)
                    {
                        TiffImageSplitter spliter = new TiffImageSplitter();
                        Image img = spliter.getTiffImage(source, i);

                        DestinationImage.SaveAdd(img, encoderParams);
                        img.Dispose();
                        logger.Info("ADDED {0} page to FIRST INNER merging file: {1}", i + 1, filename);
                    }
                    logger.Info("Saved FIRST INNER  merging file: {0}", filename);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to save image: {0} - multipages for FIRST INNER merging. Error: {1}",
                    filename, ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Appends every frame of another TIFF file to own, starting at frame 0. Param[0] of the
        /// caller's encoder parameters is overwritten through the ref, so MergeTiffPages sets it
        /// again before the flush. The file's Bitmap is disposed in finally, releasing the source
        /// file even on failure.
        /// </summary>
        protected static bool MergeToOwn(ref Image own, ref EncoderParameters imagePararms, string filename)
        {
            Bitmap mergefile = null;
            try
            {
                mergefile = new Bitmap(filename);
                int frameCount = mergefile.GetFrameCount(FrameDimension.Page);
                if (frameCount > 0)
                {
                    imagePararms.Param[0] = new EncoderParameter(Encoder.SaveFlag, 23L);
                    for (int i = 0; i < frameCount; i++)
                    {
                        TiffImageSplitter spliter = new TiffImageSplitter();
                        Image img = spliter.getTiffImage(mergefile, i);

                        own.SaveAdd(img, imagePararms);
                        img.Dispose();
                        logger.Info("ADDED {0} page to NEXT INNER merging file: {1}", i + 1, filename);
                    }
                    logger.Info("Saved NEXT INNER merging file: {0}, with {1} pages.", filename, frameCount);
                }
                return true;
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to NEXT INNER save image: {0} - multipages for merging. Error: {1}",
                    filename, ex.Message);
            }
            finally
            {
                if (mergefile != null)
                {
                    mergefile.Dispose();
                }
            }
            return false;
        }

        /// <summary>
        /// The loop does not stop at a match, so the last encoder with that name wins. When none
        /// matches, null is returned and nothing is cached, so the search repeats on the next call
        /// and the Save in MergeTiffPages fails into its catch.
        /// </summary>
        protected static ImageCodecInfo GetImageCodecInfo()
        {
            if (codec == null)
            {
                ImageCodecInfo[] codecs = ImageCodecInfo.GetImageEncoders();
                foreach (ImageCodecInfo im in codecs)
                {
                    if (im.CodecName == "Built-in TIFF Codec")
                    {
                        codec = im;
                    }
                }
            }
            return codec;
        }

        /// <summary>
        /// Returns false without logging for null or empty input or destination. One file is handed
        /// to Utils.Copy as is; two or more are rebuilt page by page. Example: a.tif with 3 pages
        /// and b.tif with 2 pages gives page 1 of a from the first Save, a's pages 2 and 3 from
        /// MergeOwn, and b's two pages from MergeToOwn, 5 pages in all.
        /// </summary>
        public static bool MergeTiffPages(string[] sourceFiles, string str_DestinationPath)
        {
            if (sourceFiles == null || sourceFiles.Length == 0 ||
                string.IsNullOrEmpty(str_DestinationPath))
            {
                return false;
            }

            int fLength = sourceFiles.Length;
            bool bOk = false;
            try
            {
                logger.Info("Start INNER merging {0} files to : {1}", sourceFiles.Length, str_DestinationPath);

                string firstFile = sourceFiles[0];
                if (fLength == 1)
                {
                    bOk = Utils.Copy(firstFile, str_DestinationPath, true);
                }
                else if (fLength > 1)
                {
                    Encoder enc = Encoder.SaveFlag;
                    EncoderParameters encParams = new EncoderParameters(1);
                    encParams.Param[0] = new EncoderParameter(enc, 18L);

                    Image mergedImage;

                    // For a multi-frame first file, mergedImage is a detached copy of its page 0
                    // and eachImage keeps the rest for MergeOwn. For a single frame, both names
                    // refer to the same bitmap.
                    Image eachImage = new Bitmap(firstFile);
                    int eachCount = eachImage.GetFrameCount(FrameDimension.Page);
                    mergedImage = (eachCount > 1) ? new TiffImageSplitter().getTiffImage(eachImage, 0) : eachImage;

                    logger.Info("ADDED  1 Inner merging file: {0}", firstFile);
                    mergedImage.Save(str_DestinationPath, GetImageCodecInfo(), encParams);

                    bOk = MergeOwn(mergedImage, eachImage, firstFile);

                    // Later files are appended in array order, and the loop stops at the first one
                    // that fails.
                    if (bOk)
                    {
                        for (int i = 1; i < fLength; i++)
                        {
                            bOk = MergeToOwn(ref mergedImage, ref encParams, sourceFiles[i]);
                            if (!bOk)
                            {
                                break;
                            }
                        }
                    }
                    // The closing flush runs only after every page was added; on failure it is
                    // skipped and the destination is discarded below.
                    if (bOk)
                    {
                        encParams.Param[0] = new EncoderParameter(enc, 20L); // 20L - means ! "EncoderValue.Flush"
                        mergedImage.SaveAdd(encParams);
                    }
                    encParams.Dispose();
                    mergedImage.Dispose();
                    // With one frame, eachImage is mergedImage and was already disposed above, so
                    // it is disposed separately only when the two differ.
                    if (eachCount > 1)
                    {
                        eachImage.Dispose();
                    }

                }
            }
            catch (System.Exception ex)
            {
                bOk = false;
                logger.Error("Failed to BUILD-IN merge {0} files to dest. file: {1}. Error: {2}",
                            fLength, str_DestinationPath, ex.Message);
            }

            if (bOk)
            {
                logger.Info("Successfully INNER merged {0} files to file: {1}.", fLength, str_DestinationPath);
            }
            else
            {
                // Any failure, including an exception, passes an existing destination to
                // Utils.Remove to discard a partly written result.
                if (File.Exists(str_DestinationPath))
                {
                    Utils.Remove(str_DestinationPath);
                }
                logger.Warn("Failed to INNER merge {0} files to file: {1}.", fLength, str_DestinationPath);
            }
            return bOk;
        }

        #endregion //+++++++++++++ Merging Tiff Files ++++++++++++++++++
    }

}
