/*
 * Keeps two firmware lists in static state: one read from an XML file in the local firmware
 * folder, and one downloaded in the same XML format from the update server. It brings the local
 * side up to date in this order: GetFirmwareInformationFromFile, then GetFirmwareInformationOnline
 * and a wait on waitHandle, then CheckIfNewFirmwareIsAvailable, then DownloadNewFirmwareFiles.
 * CheckIfNewFirmwareIsAvailable picks server entries that are missing locally or newer.
 * DownloadNewFirmwareFiles fetches those files and rewrites the local list. Only the online read
 * runs on a background task; it reports through waitHandle and ServerStateRefreshed.
 */
using Prof2TcpIpUpdateTool.DataClasses;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Prof2TcpIpUpdateTool.Utilities
{
    /// <summary>
    /// Firmwareinformationen lokal und vom Update-Server, Download neuer Firmware
    /// </summary>
    public static class FirmwareUpdateInfoUtility
    {
        // derselbe Ordner, aus dem TcpUpdate die Firmware hochlädt
        private static readonly string firmwareFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\EMU_Electronic_AG\TCP-IP-Updater\firmwareUpdateFiles";

        // Liste der Firmwareinformationen, lokal und auf dem Server im selben Format
        private const string firmwareInfoFile = "FirmwareUpdateInfo.xml";
        /// <summary>
        /// Full path of the local list. If the file is absent, there is no local firmware yet.
        /// </summary>
        private static readonly string localFirmwareInfoFile = firmwareFilePath + @"\" + firmwareInfoFile;

        /// <summary>
        /// Both the list name and each FirmwareFile are appended to this base URL with no separator
        /// added, so the setting has to end with one.
        /// </summary>
        private static readonly string updateServerUrl = ConfigurationManager.AppSettings["UpdateServerUrl"];

        /// <summary>
        /// One serializer both reads and writes, so the local file and the server's list share one
        /// format: a list of FirmwareUpdateInfo.
        /// </summary>
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(List<FirmwareUpdateInfo>));

        private static List<FirmwareUpdateInfo> localFirmwareUpdateInfos = new List<FirmwareUpdateInfo>();
        /// <summary>
        /// Stays empty when the server did not answer, so nothing is then selected as new.
        /// </summary>
        private static List<FirmwareUpdateInfo> onlineFirmwareUpdateInfos = new List<FirmwareUpdateInfo>();
        /// <summary>
        /// Result of CheckIfNewFirmwareIsAvailable, read by DownloadNewFirmwareFiles.
        /// </summary>
        private static List<FirmwareUpdateInfo> newFirmwareUpdateInfos = new List<FirmwareUpdateInfo>();

        /// <summary>
        /// wird gesetzt, sobald die Antwort des Update-Servers auf GetFirmwareInformationOnline da ist
        /// </summary>
        public static EventWaitHandle waitHandle = new ManualResetEvent(false);

        /// <summary>
        /// sender: true, wenn der Update-Server geantwortet hat
        /// </summary>
        public static event EventHandler ServerStateRefreshed;

        public static string CurrentFirmwareVersion
        {
            // Local entries in list order, e.g. 1.1.0 and 2.0.1 give "1.1.0, 2.0.1". With no local
            // entries the result is an empty string.
            get { return string.Join(", ", localFirmwareUpdateInfos.Select(info => info.ActualFirmwareVersion)); }
        }

        public static void GetFirmwareInformationFromFile()
        {
            // A missing file is not an error. The list becomes empty, so every server entry counts
            // as new later.
            if (!File.Exists(localFirmwareInfoFile))
            {
                localFirmwareUpdateInfos = new List<FirmwareUpdateInfo>();
                return;
            }

            using (FileStream stream = File.OpenRead(localFirmwareInfoFile))
            {
                // There is no catch here, so a file that cannot be deserialized throws to the
                // caller.
                localFirmwareUpdateInfos = (List<FirmwareUpdateInfo>)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// holt die Firmwareinformationen des Servers im Hintergrund, setzt dann waitHandle und meldet ServerStateRefreshed
        /// </summary>
        public static void GetFirmwareInformationOnline()
        {
            // A fresh handle per call is published before the task starts, so a caller waiting on
            // waitHandle after this call waits for this request and not an earlier, already set
            // one.
            EventWaitHandle answered = new ManualResetEvent(false);
            waitHandle = answered;
            // Cleared before the request, so a failed request leaves no entries from an earlier
            // answer.
            onlineFirmwareUpdateInfos = new List<FirmwareUpdateInfo>();
            // Captured on the calling thread so the event can be raised back on that thread from
            // the task.
            SynchronizationContext context = SynchronizationContext.Current;

            Task.Run(() =>
            {
                bool online = false;

                try
                {
                    // Any failure (network, HTTP status, bad XML) goes to the catch and leaves
                    // online false.
                    using (WebClient client = new WebClient())
                    using (MemoryStream stream = new MemoryStream(client.DownloadData(updateServerUrl + firmwareInfoFile)))
                    {
                        onlineFirmwareUpdateInfos = (List<FirmwareUpdateInfo>)serializer.Deserialize(stream);
                    }
                    online = true;
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Update server: " + ex.Message);
                }

                // Set on success and failure alike, and before the event, so a waiting thread goes
                // on even while the posted event is still queued.
                answered.Set();

                // With a context, the handler runs there through Post; without one, it runs on the
                // worker thread. The sender is the boxed bool.
                if (context != null)
                    context.Post(state => ServerStateRefreshed?.Invoke(online, EventArgs.Empty), null);
                else
                    ServerStateRefreshed?.Invoke(online, EventArgs.Empty);
            });
        }

        /// <summary>
        /// Firmware des Servers, die lokal fehlt oder neuer ist
        /// </summary>
        public static void CheckIfNewFirmwareIsAvailable()
        {
            newFirmwareUpdateInfos = onlineFirmwareUpdateInfos.Where(online =>
            {
                FirmwareUpdateInfo local = GetLocalFirmwareUpdateInfo(online.HardwareIndex);
                // Example: server 1.1.0 against local 1.0.0 for index "1" is selected. Equal
                // versions are not. A placeholder's null FirmwareFile selects the entry whatever
                // its version.
                return local.FirmwareFile == null || IsUpdatePossible(online.ActualFirmwareVersion, local.ActualFirmwareVersion);
            }).ToList();
        }

        public static void DownloadNewFirmwareFiles()
        {
            // Returns without creating the folder or rewriting the file.
            if (newFirmwareUpdateInfos.Count == 0)
                return;

            Directory.CreateDirectory(firmwareFilePath);
            // Works on a copy, so the static list changes in one assignment at the end.
            List<FirmwareUpdateInfo> local = new List<FirmwareUpdateInfo>(localFirmwareUpdateInfos);

            using (WebClient client = new WebClient())
            {
                foreach (FirmwareUpdateInfo info in newFirmwareUpdateInfos)
                {
                    try
                    {
                        // Only after a successful download is the entry replaced, so a failed
                        // download keeps the old local entry.
                        client.DownloadFile(updateServerUrl + info.FirmwareFile, firmwareFilePath + @"\" + info.FirmwareFile);
                        // Removes every entry of that index before adding, leaving exactly one per
                        // downloaded index.
                        local.RemoveAll(old => old.HardwareIndex == info.HardwareIndex);
                        local.Add(info);
                    }
                    catch (WebException ex)
                    {
                        System.Console.WriteLine(info.FirmwareFile + ": " + ex.Message);
                    }
                }
            }

            // Rewritten even when every download failed; File.Create overwrites the previous file.
            using (FileStream stream = File.Create(localFirmwareInfoFile))
            {
                serializer.Serialize(stream, local);
            }

            localFirmwareUpdateInfos = local;
        }

        /// <summary>
        /// lokale Firmware des Hardware-Index; ohne lokale Firmware ein Eintrag ohne Version und Datei
        /// </summary>
        public static FirmwareUpdateInfo GetLocalFirmwareUpdateInfo(string hardwareIndex)
        {
            // Placeholder with only HardwareIndex set, so callers need no null check. Its null
            // FirmwareFile and version mean no local firmware.
            return localFirmwareUpdateInfos.FirstOrDefault(info => info.HardwareIndex == hardwareIndex) ?? new FirmwareUpdateInfo() { HardwareIndex = hardwareIndex };
        }

        /// <summary>
        /// true, wenn newVersion höher ist als currentVersion (Teil für Teil als Zahlen: 1.10.0 > 1.9.0)
        /// </summary>
        public static bool IsUpdatePossible(string newVersion, string currentVersion)
        {
            // Both strings must parse as Version (two to four numeric parts), so null or "neu"
            // gives false. The parts compare as numbers, so 1.10.0 > 1.9.0, and equal versions
            // give false.
            return Version.TryParse(newVersion, out Version newer) && Version.TryParse(currentVersion, out Version current) && newer > current;
        }
    }
}
