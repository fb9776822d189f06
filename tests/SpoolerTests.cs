/*
 * Checks the two spooler wrappers against queues that RunningPrinter.SetQueue writes to the file
 * the spooler reads. GetPrinterInfo must give back a queue's port and name, and PrintRawFile must
 * deliver a whole file to a listener that the test opens itself on port 9100.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace CX1200FWUpdater.Tests
{
    public class SpoolerTests
    {
        [Fact]
        public void GetPrinterInfoGivesTheQueuesPortAndFalseForAnUnknownQueue()
        {
            RunningPrinter.SetQueue("IP_printer.example:8080");
            PrinterSettings printerSettings = new PrinterSettings();
            PrinterSettings.PRINTER_INFO_2 info = new PrinterSettings.PRINTER_INFO_2();

            // This literal name must match the DefaultPrinter setting that SetQueue writes.
            Assert.True(printerSettings.GetPrinterInfo("Color Label Press", ref info));
            Assert.Equal("IP_printer.example:8080", info.pPortName);
            Assert.Equal("Color Label Press", info.pPrinterName);
            // A prefix of a queue's name is not a match.
            Assert.False(printerSettings.GetPrinterInfo("Color Label", ref info));
        }

        [Fact]
        public async Task PrintRawFileDeliversTheWholeFileToPort9100()
        {
            // The port names 8080, yet the job is expected on 9100.
            RunningPrinter.SetQueue("IP_127.0.0.1:8080");
            byte[] bytes = new byte[300000];
            new Random(1).NextBytes(bytes);
            string sFile = Path.GetTempFileName();
            File.WriteAllBytes(sFile, bytes);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 9100);
            listener.Start();
            try
            {
                // Accepting runs on another task because PrintRawFile blocks until the job is
                // sent; the copy ends when the spooler closes the connection.
                Task<byte[]> received = Task.Run(() =>
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        MemoryStream job = new MemoryStream();
                        client.GetStream().CopyTo(job);
                        return job.ToArray();
                    }
                });
                PrintLabel printLabel = new PrintLabel();
                printLabel.sPrinter = Properties.Settings.Default.DefaultPrinter;
                printLabel.sFile = sFile;

                Assert.True(printLabel.PrintRawFile());
                Assert.Equal(bytes, await received);
            }
            finally
            {
                listener.Stop();
                File.Delete(sFile);
            }
        }
    }
}
