/*
 * Declares spooler entry points: SystemPrinters reads and sets the default printer, and
 * RawPrinterHelper opens a printer, wraps a file's bytes in one document of one page, writes them
 * unchanged and closes what it opened.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace F2MHelper
{
    /// <summary>
    /// The default printer through the Windows spooler (winspool.drv). Where the spooler is
    /// missing the calls throw, and Printers logs that and carries on.
    /// </summary>
    public static class SystemPrinters
    {
        /// <summary>
        /// The buffer size is in characters; if the buffer is too small, the call fails and size is
        /// set to the length needed.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int size);

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool SetDefaultPrinter(string name);
    }

    /// <summary>
    /// Sends a file's bytes unchanged to a printer queue as one RAW document.
    /// </summary>
    public static class RawPrinterHelper
    {
        /// <summary>
        /// Laid out in the same order as the spooler's DOC_INFO_1 (document name, output file, data
        /// type), which StartDocPrinter expects at level 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DOCINFO
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool OpenPrinter(string printer, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool StartDocPrinter(IntPtr handle, int level, [In] DOCINFO di);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr handle, byte[] bytes, int count, out int written);

        public static bool SendFileToPrinter(string printerName, string filePath)
        {
            // Read first, so a missing file throws before any printer handle exists.
            byte[] bytes = File.ReadAllBytes(filePath);
            IntPtr handle;
            if (!OpenPrinter(printerName, out handle, IntPtr.Zero))
                return false;
            bool ok = false;
            try
            {
                // pOutputFile stays null, so output goes to the printer's port; RAW makes the
                // spooler pass the bytes on without rendering them.
                var di = new DOCINFO { pDocName = Path.GetFileName(filePath), pDataType = "RAW" };
                if (StartDocPrinter(handle, 1, di))
                {
                    if (StartPagePrinter(handle))
                    {
                        int written;
                        // True only on a complete write: a 4096-byte file with 2048 bytes written
                        // returns false.
                        ok = WritePrinter(handle, bytes, bytes.Length, out written) && written == bytes.Length;
                        EndPagePrinter(handle);
                    }
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                // Closes the handle even when a call throws; EndPagePrinter and EndDocPrinter run
                // only after their Start call succeeded.
                ClosePrinter(handle);
            }
            return ok;
        }
    }
}
