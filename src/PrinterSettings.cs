/*
 * Reads a print queue's settings from the Windows print spooler. Form1_Load takes the queue's port
 * name from its level-2 information to find the printer's host.
 */
using System;
using System.Runtime.InteropServices;

namespace CX1200FWUpdater
{
    public class PrinterSettings
    {
        /// <summary>
        /// The spooler's level-2 printer information, field for field in its own layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct PRINTER_INFO_2
        {
            public string pServerName;
            public string pPrinterName;
            public string pShareName;
            public string pPortName;
            public string pDriverName;
            public string pComment;
            public string pLocation;
            public IntPtr pDevMode;
            public string pSepFile;
            public string pPrintProcessor;
            public string pDatatype;
            public string pParameters;
            public IntPtr pSecurityDescriptor;
            public uint Attributes;
            public uint Priority;
            public uint DefaultPriority;
            public uint StartTime;
            public uint UntilTime;
            public uint Status;
            public uint cJobs;
            public uint AveragePPM;
        }

        // Also used by PrintLabel to open the queue it sends a job to
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        internal static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "GetPrinterA", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool GetPrinter(IntPtr hPrinter, int dwLevel, IntPtr pPrinter, int cbBuf, out int pcbNeeded);

        /// <summary>
        /// Fills info with the level-2 information of the queue printerName. It returns false when
        /// the queue can't be opened or read.
        /// </summary>
        public bool GetPrinterInfo(string printerName, ref PRINTER_INFO_2 info)
        {
            IntPtr hPrinter;
            if (!OpenPrinter(printerName, out hPrinter, IntPtr.Zero))
                return false;
            IntPtr pBuffer = IntPtr.Zero;
            try
            {
                // The first call only asks for the size of the buffer
                int cbNeeded;
                GetPrinter(hPrinter, 2, IntPtr.Zero, 0, out cbNeeded);
                if (cbNeeded <= 0)
                    return false;
                pBuffer = Marshal.AllocHGlobal(cbNeeded);
                if (!GetPrinter(hPrinter, 2, pBuffer, cbNeeded, out cbNeeded))
                    return false;
                info = (PRINTER_INFO_2)Marshal.PtrToStructure(pBuffer, typeof(PRINTER_INFO_2));
                return true;
            }
            finally
            {
                if (pBuffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(pBuffer);
                ClosePrinter(hPrinter);
            }
        }
    }
}
