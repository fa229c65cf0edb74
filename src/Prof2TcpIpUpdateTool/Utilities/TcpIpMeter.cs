using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Prof2TcpIpUpdateTool.Utilities
{
    /// <summary>
    /// Schnittstelle des Prof2 TCP/IP-Zählers: HTTP auf Port 80 seiner Adresse ("/" ist seine Seite);
    /// InfoPath liefert Firmwareversion, Hardware-Index, Update aktiv und Passwortschutz als XML,
    /// oder 401, wenn der Zähler ein Passwort (HTTP Basic, Benutzer UserName) verlangt, das die Anfrage nicht trägt.
    /// </summary>
    public static class TcpIpMeter
    {
        public const string InfoPath = "/info.xml";
        public const string UserName = "admin";

        // Scan: 100 Adressen gleichzeitig, eine stille Adresse kurz abwarten
        private const int scanTimeout = 1500;

        public static bool VerifyIpAddress(string ip)
        {
            // The part count is needed because IPAddress.TryParse also takes short forms such as
            // "192.168.0". InterNetwork excludes IPv6 like "::1".
            return ip != null && ip.Split('.').Length == 4 && IPAddress.TryParse(ip, out IPAddress address) && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }

        /// <summary>
        /// true, wenn unter der Adresse ein Zähler antwortet (auch ein passwortgeschützter)
        /// </summary>
        public static bool CheckIfIpIsTcpMeter(string ip)
        {
            try
            {
                // A null result, a 401, still counts as a meter. A timeout, a refused connection
                // or a non-XML answer counts as no meter.
                GetMeterInfo(ip, null, scanTimeout);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Zählerinformationen als XML; null, wenn der Zähler ein Passwort verlangt, das er nicht bekommen hat
        /// </summary>
        public static XElement GetMeterInfo(string ip, string password, int timeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + ip + InfoPath);
            request.Timeout = timeout;

            // Without a password the header is left out, so a protected meter answers 401 and
            // GetMeterInfo returns null.
            if (!string.IsNullOrEmpty(password))
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserName + ":" + password));

            try
            {
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                {
                    return XElement.Load(stream);
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                return null;
            }
        }
    }
}
