/*
 * Sends a file to a print queue as one raw job, through the Windows print spooler. The worker
 * uses it to send each bundled firmware file to the printer.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace CX1200FWUpdater
{
    public class PrintLabel
    {
        /// <summary>
        /// The queue that the job goes to.
        /// </summary>
        public string sPrinter;
        /// <summary>
        /// The file that is sent, whole.
        /// </summary>
        public string sFile;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 di);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Sends sFile to the queue sPrinter as one job of datatype RAW. It returns true when every
        /// byte was written.
        /// </summary>
        public bool PrintRawFile()
        {
            byte[] bytes = File.ReadAllBytes(sFile);
            IntPtr hPrinter;
            if (!PrinterSettings.OpenPrinter(sPrinter, out hPrinter, IntPtr.Zero))
                return false;
            bool fSent = false;
            DOC_INFO_1 di = new DOC_INFO_1();
            di.pDocName = sFile;
            di.pDatatype = "RAW";
            if (StartDocPrinter(hPrinter, 1, di) != 0)
            {
                if (StartPagePrinter(hPrinter))
                {
                    int dwWritten;
                    fSent = WritePrinter(hPrinter, bytes, bytes.Length, out dwWritten) && dwWritten == bytes.Length;
                    EndPagePrinter(hPrinter);
                }
                EndDocPrinter(hPrinter);
            }
            PrinterSettings.ClosePrinter(hPrinter);
            return fSent;
        }
    }
}
