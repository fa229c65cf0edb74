/*
 * Holds the counters for scan, update and import progress, and raises PropertyChanged on each set
 * so bound progress bars follow the values.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Prof2TcpIpUpdateTool.Viewmodel
{
    /// <summary>
    /// Fortschritt von Scan, Update und Import für die Fortschrittsbalken
    /// </summary>
    public class ProgressStatus : INotifyPropertyChanged
    {
        private int scanProgress;
        private int noOfMetersToScan;
        private int updateProgress;
        private int noOfMetersToUpdate;
        private int importProgress;

        /// <summary>
        /// Raised on whichever thread sets a value; nothing here moves it to the UI thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each setter raises the event even when the value does not change.
        /// </summary>
        public int ScanProgress { get { return this.scanProgress; } set { this.scanProgress = value; this.OnPropertyChanged(); } }
        public int NoOfMetersToScan { get { return this.noOfMetersToScan; } set { this.noOfMetersToScan = value; this.OnPropertyChanged(); } }
        public int UpdateProgress { get { return this.updateProgress; } set { this.updateProgress = value; this.OnPropertyChanged(); } }
        public int NoOfMetersToUpdate { get { return this.noOfMetersToUpdate; } set { this.noOfMetersToUpdate = value; this.OnPropertyChanged(); } }
        public int ImportProgress { get { return this.importProgress; } set { this.importProgress = value; this.OnPropertyChanged(); } }

        /// <summary>
        /// CallerMemberName fills in the setter's property name, so each setter reports itself
        /// without a string literal.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
