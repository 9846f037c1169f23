/*
 * Checks a TIFF fax image with LibTiff.Net by opening it and then decoding every page into an RGBA
 * raster. A failed open, zero pages, a page that fails to decode, or any exception all count as
 * corrupted.
 */
using System;
using System.Linq;
using BitMiracle.LibTiff.Classic;
using NLog;
using System.Runtime.CompilerServices;

namespace Fax_To_Email.Cls
{
    public class SBitMiracle
    {
        #region Logging

        protected static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        /// <summary>
        /// Check if image is corrupted
        /// </summary>
        /// <param name="filepath">Tiff file full path</param>
        /// <returns>true if image is corrupted, false otherwise</returns>
        public static bool IsCorruptedImage(string filepath)
        {
            try
            {
                // Tiff.Open returns null instead of throwing when the file cannot be opened as a
                // TIFF, hence the null check below.
                using (Tiff g4Image = Tiff.Open(filepath, "r"))
                {
                    if (g4Image == null)
                    {
                        logger.Warn("Could not load incoming image from file: {0}. Corrupted Page", filepath);
                        return true;
                    }

                    // Each TIFF directory is one page.
                    int pageCount = g4Image.NumberOfDirectories();
                    if (pageCount == 0)
                    {
                        logger.Warn("Incoming image from file: {0} HAS ) PAGES. Corrupted Page", filepath);
                        return true;
                    }

                    int width = 0, height = 0, size = 0;
                    int[] raster;

                    for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                    {
                        // Selects the page, so the width and height read next belong to it.
                        g4Image.SetDirectory((short)pageIndex);

                        width = g4Image.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                        height = g4Image.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

                        // The raster holds one packed RGBA int per pixel, so a 1728 x 2200 page
                        // needs 3,801,600 ints. The page is decoded only to prove it is readable,
                        // and the pixels are then discarded.
                        size = height * width;
                        raster = new int[size];

                        // The final true asks the read to stop on error, so a damaged page makes
                        // this call return false.
                        if (!g4Image.ReadRGBAImage(width, height, raster,true))
                        {
                            logger.Warn("Page  = {0} is corrupted in the file: {1}.", pageIndex, filepath);
                            return true;
                        }
                    } // end of for

                    return false;
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to detect corrupted image file: {0}. Error: {1}.", filepath, e.Message);
            }

            // Reached only after an exception, so a file that cannot be examined is reported as
            // corrupted.
            return true;
        }
    }
}
