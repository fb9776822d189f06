/*
 * Stand-in for the label printer, a device that these machines lack. It serves the web status
 * page that CX1200StatusReader reads on 127.0.0.1:<web port>, and takes raw jobs on
 * 127.0.0.1:9100. A job installs the firmware that it carries, in the page's own form
 * ("Rip Firmware: <string>" or "Engine Firmware: <string>"), and from then on the page shows it.
 *     mono PrinterStandIn.exe <web port, 0 for a free one> <rip firmware> <engine firmware>
 * Its first line gives the web port; then it prints a line for each job.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrinterStandIn
{
    class Printer
    {
        static string ripFW;
        static string engineFW;

        static void Main(string[] args)
        {
            ripFW = args[1];
            engineFW = args[2];
            TcpListener webListener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            TcpListener jobListener = new TcpListener(IPAddress.Loopback, 9100);
            webListener.Start();
            jobListener.Start();
            Console.WriteLine("web port " + ((IPEndPoint)webListener.LocalEndpoint).Port);
            new Thread(() => TakeJobs(jobListener)).Start();
            while (true)
            {
                using (TcpClient client = webListener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string sRequest = reader.ReadLine() ?? "";
                    // Skip the headers up to the blank line
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                    }
                    string sBody = "<html><body>\nRip Firmware: " + ripFW + "<br>\nEngine Firmware: " + engineFW + "<br>\n</body></html>\n";
                    string sStatus = "200 OK";
                    if (!sRequest.StartsWith("GET /status.html "))
                    {
                        sStatus = "404 Not Found";
                        sBody = "";
                    }
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 " + sStatus + "\r\nContent-Type: text/html\r\nContent-Length: " + sBody.Length + "\r\nConnection: close\r\n\r\n" + sBody);
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        static void TakeJobs(TcpListener jobListener)
        {
            while (true)
            {
                using (TcpClient client = jobListener.AcceptTcpClient())
                {
                    // A job ends when the spooler closes its connection
                    MemoryStream job = new MemoryStream();
                    client.GetStream().CopyTo(job);
                    string sJob = Encoding.ASCII.GetString(job.ToArray());
                    Match ripMatch = Regex.Match(sJob, "Rip Firmware: ([^<\r\n]+)");
                    Match engineMatch = Regex.Match(sJob, "Engine Firmware: ([^<\r\n]+)");
                    if (ripMatch.Success)
                        ripFW = ripMatch.Groups[1].Value;
                    if (engineMatch.Success)
                        engineFW = engineMatch.Groups[1].Value;
                    Console.WriteLine("job of " + job.Length + " bytes: rip " + ripFW + ", engine " + engineFW);
                }
            }
        }
    }
}
