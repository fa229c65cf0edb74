using Prof2TcpIpUpdateTool.Utilities;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Prof2TcpIpUpdateTool.Viewmodel
{
    /// <summary>
    /// ein Zähler der Liste (eine Zeile von dgMeterList)
    /// </summary>
    public class MeterViewModel : INotifyPropertyChanged
    {
        private const int readTimeout = 5000;

        private string firmwareVersion;
        private string hardwareIndex;
        private bool updateIsActive;
        private bool isPasswordProtected;
        private bool update;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// legt den Zähler an und liest ihn im Hintergrund aus
        /// </summary>
        public MeterViewModel(string ipAddress)
        {
            this.IpAddress = ipAddress;
            // IpAddress is set first because GetMeterAttributes reads it. The setters and
            // PropertyChanged then run on a pool thread, so callers wait for the values to appear.
            Task.Run(() => this.GetMeterAttributes());
        }

        public string IpAddress { get; }
        public string FirmwareVersion { get { return this.firmwareVersion; } set { this.firmwareVersion = value; this.OnPropertyChanged(); } }
        public string HardwareIndex { get { return this.hardwareIndex; } set { this.hardwareIndex = value; this.OnPropertyChanged(); } }
        public bool UpdateIsActive { get { return this.updateIsActive; } set { this.updateIsActive = value; this.OnPropertyChanged(); } }
        public bool IsPasswordProtected { get { return this.isPasswordProtected; } set { this.isPasswordProtected = value; this.OnPropertyChanged(); } }
        public bool Update { get { return this.update; } set { this.update = value; this.OnPropertyChanged(); } }

        /// <summary>
        /// UDP-Port des Zählers für mcumgr (SMP)
        /// </summary>
        public int IpUpdatePort { get; set; } = 1337;

        /// <summary>
        /// Passwortspalte der Liste: nimmt das Passwort auf, zeigt es nicht im Klartext
        /// </summary>
        public string Password
        {
            // One '*' per character, so the length stays visible; no password gives null.
            get { return this.RawPassword == null ? null : new string('*', this.RawPassword.Length); }
            // Setting the password does not read the meter again; GetMeterAttributes has to
            // follow.
            set { this.RawPassword = value; this.OnPropertyChanged(); }
        }

        /// <summary>
        /// das Passwort wie eingegeben, das an den Zähler geht (internal: keine Spalte der Liste)
        /// </summary>
        internal string RawPassword { get; private set; }

        /// <summary>
        /// liest die Informationen des Zählers
        /// </summary>
        public void GetMeterAttributes()
        {
            try
            {
                // Without RawPassword a protected meter returns null.
                XElement info = TcpIpMeter.GetMeterInfo(this.IpAddress, this.RawPassword, readTimeout);

                // The other properties keep their earlier values, null on the first read.
                if (info == null)
                {
                    this.IsPasswordProtected = true;
                    return;
                }

                this.FirmwareVersion = (string)info.Element("firmwareVersion");
                this.HardwareIndex = (string)info.Element("hardwareIndex");
                // The bool casts throw on a missing or non-boolean element. FirmwareVersion and
                // HardwareIndex are set by then and stay set. The string casts give null instead.
                this.UpdateIsActive = (bool)info.Element("updateActive");
                this.IsPasswordProtected = (bool)info.Element("passwordProtected");
            }
            catch (Exception ex)
            {
                // Failures are only logged, and the properties keep their earlier values.
                System.Console.WriteLine(this.IpAddress + ": " + ex.Message);
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
