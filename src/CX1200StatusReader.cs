/*
 * Reads the installed rip and engine firmware strings from the printer's web status page, a line
 * "Rip Firmware: <string>" and a line "Engine Firmware: <string>".
 */
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace CX1200FWUpdater
{
    public class CX1200StatusReader
    {
        public string ripFW;
        public string engineFW;

        /// <summary>
        /// Fetches the status page from hostName, which may carry ":port", and fills ripFW and
        /// engineFW. It returns false when the page can't be had or lacks either string.
        /// </summary>
        public bool GetCX1200SettingsFromWeb(string hostName)
        {
            try
            {
                string sPage;
                using (WebClient client = new WebClient())
                {
                    sPage = client.DownloadString("http://" + hostName + "/status.html");
                }
                Match ripMatch = Regex.Match(sPage, "Rip Firmware: ([^<\r\n]+)");
                Match engineMatch = Regex.Match(sPage, "Engine Firmware: ([^<\r\n]+)");
                if (!ripMatch.Success || !engineMatch.Success)
                    return false;
                ripFW = ripMatch.Groups[1].Value;
                engineFW = engineMatch.Groups[1].Value;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
