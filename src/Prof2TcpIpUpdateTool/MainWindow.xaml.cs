/*
 * Keeps a list of network meters, identified by IP address, that can be filled by hand, from a CSV
 * file or by scanning address ranges, and runs TCP firmware updates against the meters the user
 * picks. Firmware information is read from a local file and then from the update server on a pool
 * thread, and the result fills the version and server-state labels. The bulk update, single
 * update, CSV import and network scan all share the actionIsActive flag, which is checked and set
 * inside actionUpdateLock, so only one of them runs at a time, and the window can't be closed
 * while one is running. Each grid row is coloured by comparing the meter's firmware with the local
 * firmware info for its hardware index. Work done off the UI thread goes back through the
 * Dispatcher before it changes the meter list or the labels.
 */
using Microsoft.Win32;
using Prof2TcpIpUpdateTool.Networkscan;
using Prof2TcpIpUpdateTool.Utilities;
using Prof2TcpIpUpdateTool.Viewmodel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Prof2TcpIpUpdateTool
{
    /// <summary>
    ///   MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private string IpAddress = "";
        /// <summary>
        /// Static, so every instance of the window shares it; tbIpAddress_TextChanged rewrites it
        /// on each edit, and bAddMeterToList adds nothing while it is false.
        /// </summary>
        private static bool IpAddressIsValid = false;

        /// <summary>
        /// Bound to the grid; background work adds items only through Dispatcher.Invoke, because
        /// ObservableCollection raises its change notifications on the thread that modifies it.
        /// </summary>
        ObservableCollection<MeterViewModel> meterList = new ObservableCollection<MeterViewModel>();
        public ObservableCollection<MeterViewModel> MeterList { get { return this.meterList; } set { this.meterList = value; } }
        /// <summary>
        /// Progress counters bound to the UI; the update and scan loops increment them from
        /// parallel worker threads.
        /// </summary>
        private ProgressStatus status = new ProgressStatus();
        public ProgressStatus Status { get { return this.status; } set { this.status = value; } }
        
        /// <summary>
        /// Taken once per entry while the scan results are merged into meterList.
        /// </summary>
        private object Lock = new object();
        /// <summary>
        /// Guards the scan result list, because List&lt;T&gt;.Add isn't thread-safe and up to 100
        /// probes add to it at once.
        /// </summary>
        private object ListLock = new object();

        /// <summary>
        /// Filled by SetIpRanges from the scan field text; its IpRanges are expanded into single
        /// addresses by btScanNetwork_Click.
        /// </summary>
        Networks networks = new Networks();

        /// <summary>
        /// True while a long action runs; each action tests and sets it inside actionUpdateLock and
        /// clears it again after its await, so a second click returns at once.
        /// </summary>
        private bool actionIsActive = false;
        private object actionUpdateLock = new object();
        // Abfragen des Update-Servers nacheinander, wie zuvor in der Warteschlange des Hauptfensters
        private object firmwareInfoLock = new object();

        /// <summary>
        /// Placeholder until GetAssemblyFileVersion overwrites it in the constructor.
        /// </summary>
        private string version = "0.0.0.0";
        public string Version { get { return this.version; } set { this.version = value; } }

        /// <summary>
        /// Version and language dictionary are set before InitializeComponent so they exist when
        /// the markup is loaded; the handler is attached to a static event, so the utility class
        /// holds a reference to this window.
        /// </summary>
        public MainWindow()
        {
            this.GetAssemblyFileVersion();
            this.SetLanguageDictionary();
            InitializeComponent();
            FirmwareUpdateInfoUtility.ServerStateRefreshed += this.UpdateServerState;            
        }

        /// <summary>
        /// Starts the first firmware refresh once the window has loaded; the refresh runs on a pool
        /// thread, so loading isn't held up.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.GetFirmwareInfos();
        }


        /// <summary>
        /// The lock serializes refreshes started by Window_Loaded and the refresh button, so a
        /// second click waits on its pool thread until the first pass is done. Order: local file,
        /// online query on the UI thread, wait for its signal, compare versions, download new
        /// files, then show the current version.
        /// </summary>
        private void GetFirmwareInfos()
        {
            // auf im Hauptfenster nicht warten lassen
            Task.Run(() =>
            {
                lock (this.firmwareInfoLock)
                {
                    FirmwareUpdateInfoUtility.GetFirmwareInformationFromFile();
                    // im Thread der Oberfläche starten, dort meldet es ServerStateRefreshed
                    this.Dispatcher.Invoke(new Action(FirmwareUpdateInfoUtility.GetFirmwareInformationOnline));
                    // Waits at most 4000 ms for the online query to signal; the return value isn't
                    // checked, so after a timeout the comparison runs with whatever information
                    // was loaded so far.
                    FirmwareUpdateInfoUtility.waitHandle.WaitOne(4000);
                    FirmwareUpdateInfoUtility.CheckIfNewFirmwareIsAvailable();

                    //neue Firmwaredatei downloaden
                    FirmwareUpdateInfoUtility.DownloadNewFirmwareFiles();                

                    // The label belongs to the UI thread, so this pool thread has to set it
                    // through the Dispatcher.
                    this.Dispatcher.Invoke(new Action(() => this.laCurrentVersion.Content = FirmwareUpdateInfoUtility.CurrentFirmwareVersion));
                }
            });
        }
        /// <summary>
        /// Setting Handled drops the typed text when it contains any character other than a digit
        /// or a dot; for example "a" is rejected, while "1" and "." pass.
        /// </summary>
        private void IpAddressValidation(object sender, TextCompositionEventArgs e)
        {
            System.Console.WriteLine("Triggered with Content: " + e.Text);
            Regex regex = new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void tbIpAddress_TextChanged(object sender, TextChangedEventArgs e)
        {
            Regex regex = new Regex(@"^[0-9.]{2,3}\.[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}$");
            string stringIpAddress = (sender as TextBox)?.Text;
            bool ismatch = regex.IsMatch(stringIpAddress);

            e.Handled = ismatch;

            // The flag and IpAddress follow the current text on every change, so deleting a
            // character can make the last good address unusable again.
            if(ismatch == true)
            { 
                IpAddressIsValid = true;
                this.IpAddress = stringIpAddress;
            }
            else
                IpAddressIsValid = false;

            System.Console.WriteLine("Triggered TextChanged with Content: " + stringIpAddress + " isMatch: " + ismatch);
        }

        /// <summary>
        /// Also called from tbIpAddress_KeyDown with null event args, which this method doesn't
        /// read.
        /// </summary>
        private void bAddMeterToList(object sender, RoutedEventArgs e)
        {
            if (IpAddressIsValid == true)
            {
                string ipAddress = this.tbIpAddress.Text.Trim();

                // Duplicate check against the trimmed text; an existing entry with the same IP
                // makes the click do nothing.
                for (int i = 0; i < this.meterList.Count; i++)
                {
                    if (this.meterList[i].IpAddress == ipAddress)
                        return;
                }

                this.meterList.Add(new MeterViewModel(this.tbIpAddress.Text));
            }
        }
        
        private void bAssignPasswordToAllMeters(object sender, RoutedEventArgs e)
        {
            // Copies the selected meter's raw password to every meter, then calls
            // GetMeterAttributes on each in list order with the new password set.
            MeterViewModel selectedMeter = (MeterViewModel)this.dgMeterList.SelectedItem;

            if (selectedMeter == null)
            {
                return;
            }

            string password = selectedMeter.RawPassword;

            for (int i = 0; i < this.meterList.Count; i++)
            {
                this.meterList[i].Password = password;
                this.meterList[i].GetMeterAttributes();
            }
        }

        /// <summary>
        /// löscht ausgewählten Meterviewmodel-Eintrag aus der Metertaliste in UI
        /// </summary>
        private void bDeleteMeterFromList(object sender, RoutedEventArgs e)
        {
            MeterViewModel selectedMeter = (MeterViewModel)this.dgMeterList.SelectedItem;

            if (selectedMeter == null)
            {
                return;
            }

            // Removes the first entry whose IP equals the selected one, found by index; if no
            // entry matches, the list stays as it is.
            int meterIndex = -1;

            for (int i = 0; i < this.meterList.Count; i++)
            {
                if (this.meterList[i].IpAddress == selectedMeter.IpAddress)
                {
                    meterIndex = i;
                    break;
                }
            }

            if (meterIndex != -1)
                this.meterList.RemoveAt(meterIndex);
        }


        /// <summary>
        /// Update der ausgewählten Geräte
        /// </summary>
        private async void bUpdateSelectedMeters(object sender, RoutedEventArgs e)
        {            
            // Test-and-set under the lock, so a click during another action returns without
            // starting anything.
            lock (this.actionUpdateLock)
            {
                if (this.actionIsActive == true)
                {
                    return;
                }

                this.actionIsActive = true;
            }

            // Runs on the thread pool so the window stays responsive; the await resumes on the UI
            // context, where the flag is cleared.
            await Task.Run(() =>
            {
                try
                {
                    this.Status.UpdateProgress = 0;
                    // The total is the full list size, including meters the filter below will
                    // skip, so UpdateProgress counts successes out of all listed meters.
                    this.Status.NoOfMetersToUpdate = this.meterList.Count;

                    // At most five meters are updated at once. A meter is updated only when it is
                    // ticked, UpdateIsActive is set, and IsUpdatePossible accepts the local
                    // firmware version for its hardware index against its current version.
                    Parallel.ForEach(this.meterList, new ParallelOptions { MaxDegreeOfParallelism = 5 }, (meter) =>
                    {
                        // nur update, wenn upgedatet werden soll, UpdateIsActive gesetzt und Update möglich ist
                        if (meter.Update && meter.UpdateIsActive && FirmwareUpdateInfoUtility.IsUpdatePossible(FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo(meter.HardwareIndex).ActualFirmwareVersion, meter.FirmwareVersion))
                        {
                            // .Result blocks this worker until the meter's update task finishes; a
                            // result of 0 with Update still set counts as one success.
                            int result = TcpUpdate.UpdateMeter(meter).Result;
                            System.Console.WriteLine("Restult: " + result);

                            if (result == 0 && meter.Update == true)
                            {
                                System.Console.WriteLine("Update erfolgreich.");
                                this.status.UpdateProgress++;
                            }
                        }
                            
                    });
                }
                catch (Exception ex)
                {
                    // Parallel.ForEach wraps failures from the workers in an AggregateException,
                    // so the message shown is that wrapper's message.
                    MessageBox.Show(ex.Message);
                }
            });

            // Runs after the await whether or not an exception was caught, because the catch sits
            // inside the task.
            lock (this.actionUpdateLock)
            {
                this.actionIsActive = false;
            }
        }

        /// <summary>
        /// einzelnes Gerät aktualisieren
        /// </summary>
        private async void bUpdateMeterFromList(object sender, RoutedEventArgs e)
        {
            // Same single-action guard as the bulk update.
            lock (this.actionUpdateLock)
            {
                if (this.actionIsActive == true)
                {
                    return;
                }

                this.actionIsActive = true;
            }

            MeterViewModel selectedMeter = (MeterViewModel)this.dgMeterList.SelectedItem;

            // Same filter as the bulk update, plus a selection check and VerifyIpAddress on the
            // selected meter's address.
            if (selectedMeter != null && TcpIpMeter.VerifyIpAddress(selectedMeter.IpAddress) && selectedMeter.Update && selectedMeter.UpdateIsActive && FirmwareUpdateInfoUtility.IsUpdatePossible(FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo(selectedMeter.HardwareIndex).ActualFirmwareVersion, selectedMeter.FirmwareVersion))
            {
                // Awaited here, so the flag below is cleared only after this meter's update task
                // has completed.
                await TcpUpdate.UpdateMeter(selectedMeter);
            }

            lock (this.actionUpdateLock)
            {
                this.actionIsActive = false;
            }
        }

        private void bUpdateMeterInfo(object sender, RoutedEventArgs e)
        {
            // Finds the list entry with the selected meter's IP and re-reads its attributes; with
            // no selection or no match, nothing happens.
            MeterViewModel selectedMeter = (MeterViewModel)this.dgMeterList.SelectedItem;

            if (selectedMeter == null)
            {
                return;
            }

            int meterIndex = -1;

            for (int i = 0; i < this.meterList.Count; i++)
            {
                if (this.meterList[i].IpAddress == selectedMeter.IpAddress)
                {
                    meterIndex = i;
                    break;
                }
            }

            if (meterIndex != -1)
            {
                this.meterList[meterIndex].GetMeterAttributes();
                System.Console.WriteLine(this.meterList[meterIndex].IsPasswordProtected);
            }
        }
        private async void bLoadMeterlist_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fd = new OpenFileDialog();
            fd.Filter = "CSV-Datei (*.csv)|*.csv";

            // The busy check comes after the dialog, so choosing a file while another action runs
            // loads nothing.
            if (fd.ShowDialog() == true)
            {
                lock (actionUpdateLock)
                {
                    if (actionIsActive == true)
                        return;

                    actionIsActive = true;
                }

                // The old list is cleared on the UI thread before reading starts, so a failed read
                // leaves the list empty or partly filled.
                this.meterList.Clear();

                await Task.Run(() =>
                {
                    System.Console.WriteLine(fd.FileName);

                    try
                    {
                        using (StreamReader sr = new StreamReader(fd.FileName))
                        {
                            string line;
                            // Only the first ';'-separated field of each line is used as the
                            // address; any other columns are ignored.
                            while ((line = sr.ReadLine()) != null)
                            {
                                //eventuellen "Schrott" aus der Zeile filtern
                                string[] read = line.Split(';');
                                string ipAddress = read[0];
                                // Counts every line read, including lines that are skipped;
                                // nothing in this method resets it first.
                                this.Status.ImportProgress++;
                                System.Console.WriteLine("ipAddress" + ipAddress);

                                if (IPAddress.TryParse(ipAddress, out IPAddress address))
                                {
                                    this.Dispatcher.Invoke(new Action(() =>
                                    {
                                        meterList.Add(new MeterViewModel(ipAddress));
                                    }));

                                    System.Console.WriteLine(line);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine("The file could not be read:");
                        System.Console.WriteLine(ex.Message);

                        // The flag is cleared here on a read failure and again after the await, so
                        // both paths end with it false.
                        lock (actionUpdateLock)
                        {
                            actionIsActive = false;
                        }

                        return false;
                    }

                    return true;
                });

                lock (actionUpdateLock)
                {
                    actionIsActive = false;
                }
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // The DataContext is resolved at run time; if it has no settable Password property,
            // the assignment throws a RuntimeBinderException.
            dynamic bindable = DataContext;
            if (bindable != null)
                bindable.Password = ((PasswordBox)sender).SecurePassword;
            else
                System.Console.WriteLine("Datacontext=null");
        }

        private async void btScanNetwork_Click(object sender, RoutedEventArgs e)
        {
            // An empty scan field returns before the busy flag is touched.
            if (this.tbIpAddressScanField.Text == null || this.tbIpAddressScanField.Text == "")
                return;

            lock (this.actionUpdateLock)
            {
                if (this.actionIsActive == true)
                    return;

                this.actionIsActive = true;
            }

            // Parsed on the UI thread before the pool work starts; the loop below reads
            // networks.IpRanges.
            networks.SetIpRanges(this.tbIpAddressScanField.Text);

            await Task.Run(() =>
            {
                List<string> ipAdressList = new List<string>();
                int noOfMetersToScan = 0;

                //Ipv4 Addressen aus Networks-Klasse herausparsen
                foreach (IpRange ipRange in networks.IpRanges)
                {
                    string[] startAddressSplit = ipRange.StartAddress.Split('.');
                    string[] endAddressSplit = ipRange.EndAddress.Split('.');

                    if (startAddressSplit.Length == 4 && endAddressSplit.Length == 4)
                    {
                        // A range whose last octet doesn't parse throws before any of its
                        // addresses are added, and the empty catch skips that range.
                        try
                        {
                            //Bsp.: 192.104.0.1-192.104.0.55
                            int startAddress = int.Parse(startAddressSplit[3]);
                            int endAddress = int.Parse(endAddressSplit[3]);

                            for (int i = startAddress; i <= endAddress; i++)
                            {
                                //gültige IpV4-Adressbereich 1-254 je ganzes Subnetz                                
                                if (i != 0 && i <= 255)
                                {
                                    ipAdressList.Add(ipRange.StartAddress.Substring(0, ipRange.StartAddress.LastIndexOf('.')) + "." + i.ToString());
                                    noOfMetersToScan++;
                                }
                            }
                        }
                        catch (Exception)
                        { }
                    }
                }

                // tasks starten und warten..
                List<KeyValuePair<string, bool>> result = new List<KeyValuePair<string, bool>>();
                DateTime timestart = DateTime.Now;
                Status.ScanProgress = 0;
                Status.NoOfMetersToScan = noOfMetersToScan;

                // Up to 100 addresses are probed at once; results are stored in completion order,
                // not address order.
                Parallel.ForEach(ipAdressList, new ParallelOptions { MaxDegreeOfParallelism = 100 }, (ipAddress) =>
                {
                    bool ipIstcp = TcpIpMeter.CheckIfIpIsTcpMeter(ipAddress);
                    lock (ListLock)
                    {
                        result.Add(new KeyValuePair<string, bool>(ipAddress, ipIstcp));
                    }

                    // Fortschritt
                    Status.ScanProgress++;
                    System.Console.WriteLine(ipAddress + ": " + ipIstcp);
                });

                DateTime timeend = DateTime.Now;
                System.Console.WriteLine("Time consumed in miliseconds: " + (timeend - timestart).TotalMilliseconds);

                // Ergebniss auswerten
                for(int i = 0; i< result.Count; i++)
                {
                    lock (this.Lock)
                    {
                        if (result[i].Value)
                        {
                            // prüfen, ob IP bereits in Liste ist
                            try
                            {
                                bool isInMeterList = false;
                                for (int x = 0; x < meterList.Count; x++)
                                {
                                    if (meterList[x].IpAddress == result[i].Key)
                                        isInMeterList = true;
                                }

                                if(isInMeterList == false)
                                { 
                                    // Invoke is synchronous, so the lambda reads result[i] while i
                                    // still has the value of this pass.
                                    this.Dispatcher.Invoke(new Action(() => {
                                        meterList.Add(new MeterViewModel(result[i].Key));
                                    }));
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Console.WriteLine(ex.Message);
                            }
                            System.Console.WriteLine(result[i].Key + " : " + result[i].Value);
                        }
                    }                    
                }
            });

            lock (this.actionUpdateLock)
            {
                this.actionIsActive = false;
            }
        }

        /// <summary>
        /// Setzt die Zellfarbe der zu aktualisierenden Zeile
        /// </summary>
        private void updateListLoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Colour rules: no firmware version known is light blue; equal to the local version is
            // light green; an update possible is sunset orange; any other case is orange. The
            // brushes are looked up by key in the application resources.
            DataGridRow row = e.Row;

            if (row.DataContext is MeterViewModel meter)
            {
                if (meter.FirmwareVersion == null)
                {
                    row.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["colorEMULightBlue"];
                }
                else
                {
                    // ggf. anhand des Hardware-Index die richtige Firmware herausfinden
                    string localFirmwareVersion = FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo(meter.HardwareIndex).ActualFirmwareVersion;

                    if (meter.FirmwareVersion == localFirmwareVersion)
                    {
                        row.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["colorEMULightGreen"];
                    }
                    else if (FirmwareUpdateInfoUtility.IsUpdatePossible(localFirmwareVersion, meter.FirmwareVersion))
                    {
                        row.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["colorEMUSunsetOrange"];
                    }
                    else 
                    {
                        row.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["colorEMUOrange"];
                    }
                }
            }            
        }

        /// <summary>
        /// Setzt die Zellfarbe der zu aktualisierenden Zeile beim editieren
        /// </summary>
        private void dgMeterList_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            // Same four-way colour choice as updateListLoadingRow, applied again when editing a
            // row ends.
            DataGridRow row = e.Row;

            if (row.DataContext is MeterViewModel meter)
            {
                if (meter.FirmwareVersion == null)
                {
                    row.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["colorEMULightBlue"];
                }
                else
                {
                    // ggf. anhand des Hardware-Index die richtige Firmware herausfinden
                    string localFirmwareVersion = FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo(meter.HardwareIndex).ActualFirmwareVersion;

                    if (meter.FirmwareVersion == localFirmwareVersion)
                    {
                        row.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["colorEMULightGreen"];
                    }
                    else if (FirmwareUpdateInfoUtility.IsUpdatePossible(localFirmwareVersion, meter.FirmwareVersion))
                    {
                        row.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["colorEMUSunsetOrange"];
                    }       
                    else 
                    {
                        row.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["colorEMUOrange"];
                    }
                }
            }
        }

        /// <summary>
        /// Anpassung der Sortierung der Liste. muss Klasse IpAddressSort verwenden für Sortierung
        /// ipv4 => 192.168.0.5 wird immer vor 192.168.0.20 angezeigt
        /// </summary>
        private void dgMeterList_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Only the IpAddress column gets custom sorting; all other columns keep the grid's
            // default sort.
            DataGridColumn column = e.Column;

            // only modify the sorting used in the ip address column
            if (column.SortMemberPath != "IpAddress")
                return;

            e.Handled = true;

            // Anything other than Ascending, including an unsorted column, becomes Ascending, so
            // clicks alternate ascending, descending, ascending.
            ListSortDirection direction = (column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;
            column.SortDirection = direction;

            // WPF uses a ListCollectionView as the default view for an IList source such as
            // ObservableCollection, which is what makes this cast and CustomSort work.
            ListCollectionView lcv = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(this.meterList);
            lcv.CustomSort = new IpAddressSort(direction);
        }

        private void btRefreshServerState_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same pass as at load time; if a refresh is still running, this one waits
            // for its lock.
            this.GetFirmwareInfos();
        }

        private void UpdateServerState(object sender, EventArgs e)
        {
            string state = "Offline";

            // The event passes the online flag as its sender, so sender must be a boxed bool. The
            // labels are set directly, which relies on GetFirmwareInfos starting the online query
            // through the Dispatcher.
            if ((bool)sender == true)
            {
                state = "Online";
                this.laLocalOrNot.Content = "";
            }
            else
            {
                this.laLocalOrNot.Content = "(lokal)";
            }

            this.laServerStatus.Content = state;
        }

        private void btSelectUpdateableMeters_Click(object sender, RoutedEventArgs e)
        {
            foreach (MeterViewModel meter in this.meterList)
            {
                // Only ticks meters; meters that fail the checks keep their current Update value.
                // A missing or empty hardware index excludes a meter before the firmware lookup.
                if (meter.HardwareIndex != null && meter.HardwareIndex != "" && FirmwareUpdateInfoUtility.IsUpdatePossible(FirmwareUpdateInfoUtility.GetLocalFirmwareUpdateInfo(meter.HardwareIndex).ActualFirmwareVersion, meter.FirmwareVersion) && meter.UpdateIsActive == true)
                    meter.Update = true;
            }
        }

        private void bShowInBrowser(object sender, RoutedEventArgs e)
        {
            MeterViewModel selectedMeter = (MeterViewModel)this.dgMeterList.SelectedItem;

            if (selectedMeter == null)
            {
                return;
            }

            if (TcpIpMeter.VerifyIpAddress(selectedMeter.IpAddress))
            {
                // Process.Start with an http URL opens it through the shell's default handler for
                // http links.
                string link = "http://" + selectedMeter.IpAddress;
                Process.Start(link);
            }
        }

        private void SetLanguageDictionary()
        {
            ResourceDictionary dict = new ResourceDictionary();

            // Uses the first two letters of the current culture name: "de" loads the German
            // dictionary, and every other culture loads the English one.
            switch (System.Threading.Thread.CurrentThread.CurrentCulture.ToString().Substring(0, 2))
            {
                case "de":
                    dict.Source = new Uri("..\\Ressourcen\\Languages\\LanguageDictionary.xaml", UriKind.Relative);
                    break;
                case "en":
                    dict.Source = new Uri("..\\Ressourcen\\Languages\\LanguageDictionary_en.xaml", UriKind.Relative);
                    break;
                default:
                    dict.Source = new Uri("..\\Ressourcen\\Languages\\LanguageDictionary_en.xaml", UriKind.Relative);
                    break;
            }

            this.Resources.MergedDictionaries.Add(dict);
        }

        private void GetAssemblyFileVersion()
        {
            // A network-deployed install reports its deployment version; otherwise this is the
            // assembly version from AssemblyName, not the file version.
            this.Version = System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed ? System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString() : Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        private void tbIpAddressScanField_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return || e.Key == Key.Return) // Linux Enter == NumlockEnter
            {
                // Starts the scan with null event args, which btScanNetwork_Click doesn't read.
                this.btScanNetwork_Click(sender,null);
            }
        }

        private void tbIpAddress_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Pressing Enter in the address box goes through the same checks as the add
                // button.
                this.bAddMeterToList(sender, null);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            lock (this.actionUpdateLock)
            {
                // Closing is refused while an action runs, so background work on the meter list
                // isn't cut off; the user has to wait until it finishes.
                if (this.actionIsActive == true)
                    e.Cancel = true;
            }
        }
    }
}
