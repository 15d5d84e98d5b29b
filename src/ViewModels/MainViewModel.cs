/*
 * Main window view model that discovers devices on the local IPv4 networks, keeps a thread-shared
 * list of DeviceViewModel entries and installs firmware on the selected ones. Scan and update each
 * run behind an AutoResetEvent gate and set isScanning or isCalibrating. The three commands'
 * CanExecute checks read these flags, so scan and update exclude each other in the UI. The scan
 * loop runs on a worker thread and changes the list only on the UI thread under devListLock, which
 * WPF also takes through collection synchronization. The static constructor sets up the global
 * Serilog logger before any instance exists.
 */
using GCHawkFirmwareUpgrader.Models;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace GCHawkFirmwareUpgrader.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        private readonly ILogger log;
        private readonly Devices.IDeviceManagerService devManService;
        private string displayName;
        //lock for devices collection
        private readonly object devListLock = new object();
        private readonly ObservableCollection<DeviceViewModel> devices;
        private DeviceViewModel selectedDevice;
        /// <summary>
        /// Created signaled, so WaitOne(0) works as a non-blocking try-acquire: the first command
        /// call takes the gate and later calls return at once until the finally block sets it
        /// again.
        /// </summary>
        private AutoResetEvent startScanEvent = new AutoResetEvent(true);
        private AutoResetEvent startUpdateEvent = new AutoResetEvent(true);
        /// <summary>
        /// Replaced for each scan and swapped to null when the scan ends; StopScan reads it from a
        /// separate call path.
        /// </summary>
        private CancellationTokenSource scanCts;
        private bool isScanning = false;
        private bool isCalibrating = false;

        public override string DisplayName
        {
            get => displayName;
            protected set
            {
                displayName = value;
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public ObservableCollection<DeviceViewModel> Devices
        {
            get
            {
                // The lock covers only fetching the reference; code that enumerates the list must
                // take devListLock itself.
                lock (devListLock)
                { return devices; }
            }
        }
        public DeviceViewModel SelectedDevice
        {
            get => selectedDevice;
            set
            {
                selectedDevice = value;
                OnPropertyChanged(nameof(SelectedDevice));
            }
        }
        public string FirmwareVersion
        {
            // Yields null while FirmwareConstants.FWConfig is null.
            get => FirmwareConstants.FWConfig?.MainVersion;
        }
        public string FirmwareBuildConfig
        {
            get => FirmwareConstants.FWConfig?.BuildConfiguration; 
        }

        static MainViewModel()
        {
            // --- FILE LOGGING ---
            // Anchor to the application's base directory rather than Environment.CurrentDirectory.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // A failure here is ignored, and the self-log writer below also swallows its own write
            // errors.
            var logDir = Path.Combine(baseDir, "logs");
            try { Directory.CreateDirectory(logDir); } catch { /* best effort */ }

            var selfLogPath = Path.Combine(logDir, "serilog-selflog.txt");
            // Serilog's internal errors go to this file with a UTC ISO 8601 timestamp.
            Serilog.Debugging.SelfLog.Enable(m =>
            {
                try { File.AppendAllText(selfLogPath, $"{DateTime.UtcNow:o} {m}{Environment.NewLine}"); } catch { }
            });

            // The {HalfHour} token in the path starts a new log file every half hour; Debug is the
            // lowest level recorded.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .Enrich.FromLogContext()
                .WriteTo.RollingFile(
                    Path.Combine(logDir, "log-{HalfHour}.txt"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}")
                .CreateLogger();

            Log.Information("=== Application starting (PID {Pid}, CWD {Cwd}, BaseDir {BaseDir}) ===",
                Process.GetCurrentProcess().Id, Environment.CurrentDirectory, AppDomain.CurrentDomain.BaseDirectory);
        }

        public MainViewModel()
        {
            DisplayName = "Zenlanix Falcon Device Manager";
            log = Log.ForContext<MainViewModel>();

            // Builds one endpoint per local IPv4 address, with port 0, for the network finder;
            // IPv6 addresses are skipped.
            var addresses = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => new IPEndPoint(a, 0)).ToArray();
            // MTP access is stubbed and no MTP finders are passed, so discovery goes through the
            // network finder alone.
            DeviceNet.Devices.DeviceFactory.RegisterMtpClientFactory(() => { return new Models.FakeMtpClient(); });
            DeviceNet.Devices.DeviceManager devMan = new DeviceNet.Devices.DeviceManager(Enumerable.Empty<DeviceNet.Devices.IMtpDeviceFinder>(), new DeviceNet.Devices.NetDeviceFinder(addresses));
            devManService = new Devices.DeviceManagerService(devMan);

            devices = new ObservableCollection<DeviceViewModel>();
            // Lets WPF bindings read the collection from non-UI threads by taking devListLock, the
            // same lock used by the scan and the Devices getter.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(devices, devListLock);
        }

        #region Scan
        /// <summary>
        /// Each access builds a new RelayCommand, so RaiseCanExecuteChanged on it reaches the bound
        /// buttons only through CommandManager.InvalidateRequerySuggested.
        /// </summary>
        public RelayCommand ScanCommand => new RelayCommand(ScanCommand_Execute, ScanCommand_CanExecute);

        bool ScanCommand_CanExecute(object param)
        {
            return (!isScanning && !isCalibrating);
        }

        async void ScanCommand_Execute(object param)
        {
            bool releaseEvent = false;
            try
            {
                // The gate is taken without waiting; releaseEvent records that this call owns the
                // gate and must release it.
                if (startScanEvent.WaitOne(0))
                {
                    scanCts = new CancellationTokenSource();
                    isScanning = true;
                    releaseEvent = true;
                    log.Information("Scan started");
                    ScanCommand.RaiseCanExecuteChanged();
                    StopScanCommand.RaiseCanExecuteChanged();
                    UpdateFWCommand.RaiseCanExecuteChanged();
                }
                else
                { return; }
                // The loop runs off the UI thread. Afterwards, execution resumes on the caller's
                // context for the finally block, which is the UI thread when a button invokes the
                // command.
                await Task.Run(async () =>
                {
                    int loops = 0;
                    while (true)
                    {
                        try
                        {
                            // Passes 0 and 1 refresh the list and wait 2 s each; a pass that
                            // throws counts without the wait. Pass 2 cancels, so a scan ends by
                            // itself after about 4 s unless Stop Scan ends it sooner.
                            if (scanCts != null && loops >= 2)
                            { scanCts?.Cancel(); }
                            // Stop Scan or the cancel at pass 2 ends the loop here or in the delay
                            // below, in both cases through OperationCanceledException.
                            scanCts.Token.ThrowIfCancellationRequested();
                            // The service throttles this to once per two seconds, and the 2 s
                            // delay plus each pass's work normally clears that window. A scan
                            // started within two seconds of construction skips its first refresh.
                            devManService.Refresh();

                            var devs = devManService.Devices;
                            // Only connected devices whose model number matches the loaded
                            // firmware config are considered.
                            foreach (var dev in devs.Where(x => x.DeviceInfo.ModelNumber == FirmwareConstants.FWConfig.DeviceModelNumber && x.Tcp.IsConnected))
                            {
                                try
                                {
                                    var verData = await DeviceViewModel.TcpGetVersion(dev).ConfigureAwait(false);
                                    bool isDev = await DeviceViewModel.TcpIsDev(dev).ConfigureAwait(false);
                                    string tcpType = isDev ? "Dev" : "Prod";
                                    log.Information("Scan found potential device: " + dev.DeviceInfo.ModelNumber + " " + dev.DeviceInfo.SerialNumber +
                                        " " + verData.ToString() + " " + tcpType);
                                    DeviceViewModel existing;
                                    lock (devListLock)
                                    { existing = devices.FirstOrDefault(x => x.Device.DeviceInfo.Equals(dev.DeviceInfo)); }
                                    // A device already in the list, matched by DeviceInfo, gets
                                    // ResetState instead of a second entry.
                                    if(existing != null)
                                    { 
                                        await existing.ResetState().ConfigureAwait(false); 
                                        continue;
                                    }
                                    DeviceViewModel dvm = new DeviceViewModel(dev, verData.ToString(), isDev, devManService);
                                    // The add runs on the UI thread and under the lock, as the
                                    // collection synchronization requires.
                                    System.Windows.Application.Current.Dispatcher.Invoke(() => { lock (devListLock) {devices.Add(dvm); } });
                                }
                                catch(Exception e)
                                { log.Debug(e, "Exception in device add loop"); }
                            }
                            //remove devices no more on network
                            System.Windows.Application.Current.Dispatcher.Invoke(() => 
                            {
                                lock(devListLock)
                                {
                                    for (int i = 0; i < devices.Count; i++)
                                    {
                                        try
                                        {
                                            if (!devices[i].Device.Tcp.IsConnected)
                                            {
                                                // Stepping i back keeps the scan on the item that
                                                // moved into the freed slot. With [A,B,C] and B
                                                // gone, i goes from 1 to 0 and then back to 1, which
                                                // is now C.
                                                devices.RemoveAt(i);
                                                i--;
                                            }
                                        }
                                        catch (Exception e) { log.Debug(e, "Exception in device removal loop");}
                                    }
                                }
                            });
                            // Cancellation during this delay throws TaskCanceledException, a kind
                            // of OperationCanceledException, which ends the loop.
                            await Task.Delay(2000, scanCts.Token).ConfigureAwait(false);
                            loops++;
                        }
                        catch (OperationCanceledException)
                        { break; }
                        catch(Exception e)
                        { log.Debug(e, "Exception in device scan loop"); loops++; }
                    }
                });
            }
            catch (Exception e) 
            { 
                log.Error("An error occured during scan: " + e.Message);
                releaseEvent = true;
            }
            finally
            {
                if(releaseEvent)
                {
                    isScanning = false;
                    ScanCommand.RaiseCanExecuteChanged();
                    StopScanCommand.RaiseCanExecuteChanged();
                    UpdateFWCommand.RaiseCanExecuteChanged();
                    // The CTS is swapped to null before disposal, so a later Stop Scan finds null
                    // rather than this instance. The gate is set only after this cleanup.
                    var cts = Interlocked.Exchange(ref scanCts, null);
                    try { cts?.Dispose(); }
                    catch (Exception e) { log.Debug(e, "Exception disposing scanCts"); }
                    startScanEvent.Set();
                    log.Information("Scan finished, {DeviceCount} device(s) in list", devices.Count);
                }
            }
        }
        #endregion Scan

        #region StopScan
        public RelayCommand StopScanCommand => new RelayCommand(StopScan_Execute, StopScan_CanExecute);

        bool StopScan_CanExecute(object param)
        {
            return isScanning;
        }

        void StopScan_Execute(object param)
        {
            //the store lost to concurrent dispose is benign: a scan already in
            //its teardown block is stopping on its own
            try { Volatile.Read(ref scanCts)?.Cancel(); }
            catch (ObjectDisposedException) { }
            catch (Exception e) { log.Error(e, "StopScan_Execute failed"); }
        }
        #endregion StopScan

        #region UpdateFW
        public RelayCommand UpdateFWCommand => new RelayCommand(UpdateFWCommand_Execute, UpdateFWCommand_CanExecute);

        bool UpdateFWCommand_CanExecute(object param)
        {
            // An update needs no scan or update running and at least one selected device whose
            // status is Idle.
            return (!isCalibrating && !isScanning && Devices.Count(x => x.IsSelected && x.CalibrationStatus == DeviceCalibrationStatus.Idle) > 0);
        }

        async void UpdateFWCommand_Execute(object param)
        {
            bool releaseEvent = false;
            try
            {
                if (startUpdateEvent.WaitOne(0))
                {
                    isCalibrating = true;
                    releaseEvent = true;
                    ScanCommand.RaiseCanExecuteChanged();
                    StopScanCommand.RaiseCanExecuteChanged();
                    UpdateFWCommand.RaiseCanExecuteChanged();
                }
                else
                { return; }
                // All selected Idle devices install in parallel. Each task swallows its own
                // exception, so one device's failure neither stops the others nor faults WhenAll.
                await Task.WhenAll(Devices.Where(x => x.IsSelected && x.CalibrationStatus == DeviceCalibrationStatus.Idle).Select(async x =>
                {
                    try { await x.InstallFW(FirmwareConstants.FWConfig, FirmwareConstants.FWData, FirmwareConstants.DevFWData).ConfigureAwait(false); }
                    catch { }
                }).ToArray());
            }
            catch (Exception e)
            {
                log.Error("An error occured during FW update: " + e.Message);
                releaseEvent = true;
            }
            finally
            {
                if(releaseEvent)
                {
                    isCalibrating = false;
                    startUpdateEvent.Set();
                    ScanCommand.RaiseCanExecuteChanged();
                    StopScanCommand.RaiseCanExecuteChanged();
                    UpdateFWCommand.RaiseCanExecuteChanged();
                }
            }
        }
        #endregion UpdateFW
    }
}
