/*
 * The hardware monitor's data. The hardware is read from WMI (Win32_* classes; the SSD test from
 * the storage namespace's MSFT_PhysicalDisk), the audio devices from the wave functions, memory
 * from GlobalMemoryStatusEx, the network from the .NET network interfaces, and the Windows set-up
 * from the registry, the task scheduler, the service manager and the environment. A source that
 * cannot be read (no WMI, no access) gives an empty answer and a log line. The live feed samples
 * the processor, memory and disk counters once a second, from the first StartLiveDataFeed on; it
 * stops for good if the counters cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Services.Interfaces;
using Services.Interfaces.HardwareMonitor;
using Services.Models.AdvancedTools.HardwareMonitor;
using Services.Utils;

namespace Services.HardwareMonitor
{
    public class HardwareMonitorService : IHardwareMonitorService
    {
        private const double GB = 1024.0 * 1024 * 1024;
        private readonly ILog _logger;
        private readonly object _feedLock = new object();
        private Timer _timer;
        private PerformanceCounter _cpu, _disk;
        private List<PerformanceCounter> _cores;

        public HardwareMonitorService(ILog logger)
        {
            _logger = logger;
        }

        public event EventHandler<LiveDataUpdatedEventArgs> LiveDataUpdated;

        public void StartLiveDataFeed()
        {
            lock (_feedLock)
            {
                if (_timer == null) _timer = new Timer(_ => Tick(), null, 0, 1000);
            }
        }

        private void Tick()
        {
            try
            {
                if (_cpu == null)
                {
                    _cpu = new PerformanceCounter("Processor", "% Processor Time", "_Total");
                    _cores = Enumerable.Range(0, Environment.ProcessorCount).Select(i => new PerformanceCounter("Processor", "% Processor Time", i.ToString(CultureInfo.InvariantCulture))).ToList();
                    _disk = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total");
                }
                var now = DateTime.Now;
                LiveDataUpdated?.Invoke(this, new LiveDataUpdatedEventArgs
                {
                    Time = now,
                    Overview = new UsageDataPoint { Time = now, Value = _cpu.NextValue() },
                    Cores = _cores.Select((c, i) => new UsageDataPoint { Id = i, Time = now, Value = c.NextValue() }).ToList(),
                    AvailableMemory = Memory().ullAvailPhys / GB,
                    HddUsagePercent = Math.Min(100, _disk.NextValue()),
                });
            }
            catch (Exception e)
            {
                _logger?.Warning("[Hardware monitor] live feed stopped", e);
                lock (_feedLock) _timer?.Dispose();
            }
        }

        public Dictionary<string, List<string>> GetHardwareOverview()
        {
            var os = GetWindowsDetails();
            var cpu = GetProcessorData();
            var ram = GetMemoryData();
            var mb = GetMotherboardData();
            return new Dictionary<string, List<string>>
            {
                ["OS"] = new[] { os.Name, os.Version == null ? null : os.Version + " (" + os.BuildNumber + ")", os.Architecture }.Where(s => !string.IsNullOrEmpty(s)).ToList(),
                ["CPU"] = new[] { cpu.Name, cpu.Cores > 0 ? cpu.Cores + " cores, " + cpu.LogicalProcessors + " threads" : null }.Where(s => !string.IsNullOrEmpty(s)).ToList(),
                ["RAM"] = new[] { ram.TotalMemory > 0 ? ram.TotalMemory.ToString("N1") + " GB" : null }.Concat(ram.Modules).Where(s => !string.IsNullOrEmpty(s)).ToList(),
                ["MB"] = new[] { string.Join(" ", new[] { mb.Manufacturer, mb.Product }.Where(s => !string.IsNullOrEmpty(s))) }.Where(s => s.Length > 0).ToList(),
                ["GPU"] = GetVideoCards().Select(v => v.Name).ToList(),
                ["HDD"] = GetHardDrives().Select(d => d.Model + " (" + d.Size.ToString("N0") + " GB)").ToList(),
                ["AUD"] = GetSoundCards(),
                ["PER"] = GetMouseAndKeyboards().Select(p => p.Name).Concat(GetPrinters().Select(p => p.Name)).ToList(),
                ["NET"] = GetNetworkAdapters().Select(n => n.Description ?? n.Name).ToList(),
                ["OPT"] = GetOpticalDrives().Select(o => o.Name).ToList(),
            };
        }

        public ProcessorData GetProcessorData()
        {
            var r = Query("SELECT * FROM Win32_Processor").FirstOrDefault() ?? Row();
            return new ProcessorData
            {
                Name = S(r, "Name"), Manufacturer = S(r, "Manufacturer"), Socket = S(r, "SocketDesignation"),
                Cores = (int)L(r, "NumberOfCores"), LogicalProcessors = (int)L(r, "NumberOfLogicalProcessors"),
                MaxClockSpeed = (int)L(r, "MaxClockSpeed"), L2CacheSize = (int)L(r, "L2CacheSize"), L3CacheSize = (int)L(r, "L3CacheSize"),
                Architecture = Environment.Is64BitOperatingSystem ? "x64" : "x86",
            };
        }

        public MemoryData GetMemoryData()
        {
            var data = new MemoryData { Modules = new List<string>() };
            try
            {
                data.TotalMemory = Memory().ullTotalPhys / GB;
            }
            catch (Exception e)
            {
                _logger?.Warning("[Hardware monitor] memory", e);
            }
            data.Modules = Query("SELECT * FROM Win32_PhysicalMemory")
                .Select(r => (L(r, "Capacity") / GB).ToString("N0") + " GB " + L(r, "Speed") + " MHz " + (S(r, "Manufacturer") ?? "")).Select(s => s.Trim()).ToList();
            data.Slots = (int)Query("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Sum(r => L(r, "MemoryDevices"));
            return data;
        }

        public MotherboardData GetMotherboardData()
        {
            var board = Query("SELECT * FROM Win32_BaseBoard").FirstOrDefault() ?? Row();
            var bios = Query("SELECT * FROM Win32_BIOS").FirstOrDefault() ?? Row();
            return new MotherboardData
            {
                Manufacturer = S(board, "Manufacturer"), Product = S(board, "Product"), Version = S(board, "Version"), SerialNumber = S(board, "SerialNumber"),
                BiosVendor = S(bios, "Manufacturer"), BiosVersion = S(bios, "SMBIOSBIOSVersion"), BiosDate = WmiDate(S(bios, "ReleaseDate"))?.ToShortDateString(),
            };
        }

        public List<HardDrive> GetHardDrives()
        {
            return Query("SELECT * FROM Win32_DiskDrive").Select(r => new HardDrive
            {
                Model = S(r, "Model"), Size = L(r, "Size") / GB, InterfaceType = S(r, "InterfaceType"), SerialNumber = S(r, "SerialNumber"),
                MediaType = S(r, "MediaType"), Partitions = (int)L(r, "Partitions"), Status = S(r, "Status"),
            }).ToList();
        }

        public bool IsDriveSSD(string drive)
        {
            var letter = (drive ?? "").TrimEnd(':', '\\');
            if (letter.Length != 1) return false;
            const string storage = @"\\.\root\Microsoft\Windows\Storage";
            var partition = Query("SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter = '" + letter + "'", storage).FirstOrDefault();
            if (partition == null) return false;
            var disk = Query("SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId = '" + L(partition, "DiskNumber") + "'", storage).FirstOrDefault();
            return disk != null && L(disk, "MediaType") == 4;
        }

        public List<VideoCard> GetVideoCards()
        {
            return Query("SELECT * FROM Win32_VideoController").Select(r => new VideoCard
            {
                Name = S(r, "Name"), AdapterRam = (uint)L(r, "AdapterRAM") / GB, DriverVersion = S(r, "DriverVersion"), VideoProcessor = S(r, "VideoProcessor"),
                CurrentResolution = L(r, "CurrentHorizontalResolution") > 0 ? L(r, "CurrentHorizontalResolution") + " x " + L(r, "CurrentVerticalResolution") : null,
                RefreshRate = (int)L(r, "CurrentRefreshRate"),
            }).ToList();
        }

        public List<MonitorData> GetMonitors()
        {
            return Query("SELECT * FROM Win32_DesktopMonitor").Select(r => new MonitorData
            {
                Name = S(r, "Name"), Manufacturer = S(r, "MonitorManufacturer"), ScreenWidth = (int)L(r, "ScreenWidth"), ScreenHeight = (int)L(r, "ScreenHeight"),
            }).ToList();
        }

        public List<NetworkAdapter> GetNetworkAdapters()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(n => new NetworkAdapter
                    {
                        Name = n.Name, Description = n.Description, Type = n.NetworkInterfaceType.ToString(),
                        MacAddress = string.Join(":", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                        IpAddresses = n.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()).ToList(),
                        SpeedMbps = n.OperationalStatus == OperationalStatus.Up ? Math.Max(0, n.Speed) / 1000000 : 0,
                        IsConnected = n.OperationalStatus == OperationalStatus.Up,
                    }).ToList();
            }
            catch (Exception e)
            {
                _logger?.Warning("[Hardware monitor] network adapters", e);
                return new List<NetworkAdapter>();
            }
        }

        public List<OpticalDrive> GetOpticalDrives()
        {
            return Query("SELECT * FROM Win32_CDROMDrive").Select(r => new OpticalDrive
            {
                Name = S(r, "Name"), Drive = S(r, "Drive"), Manufacturer = S(r, "Manufacturer"), MediaType = S(r, "MediaType"),
            }).ToList();
        }

        public List<string> GetSoundCards()
        {
            return Query("SELECT Name FROM Win32_SoundDevice").Select(r => S(r, "Name")).Where(n => n != null).ToList();
        }

        public List<string> GetPlaybackDevices()
        {
            return WaveDevices(true);
        }

        public List<string> GetRecordingkDevices()
        {
            return WaveDevices(false);
        }

        public List<PrinterInfo> GetPrinters()
        {
            return Query("SELECT * FROM Win32_Printer").Select(r => new PrinterInfo
            {
                Name = S(r, "Name"), DriverName = S(r, "DriverName"), PortName = S(r, "PortName"),
                IsDefault = B(r, "Default"), IsNetwork = B(r, "Network"),
            }).ToList();
        }

        public List<PeripheralDevice> GetMouseAndKeyboards()
        {
            return Query("SELECT * FROM Win32_PointingDevice").Select(r => new PeripheralDevice { Name = S(r, "Name"), Type = "Mouse", Manufacturer = S(r, "Manufacturer") })
                .Concat(Query("SELECT * FROM Win32_Keyboard").Select(r => new PeripheralDevice { Name = S(r, "Description") ?? S(r, "Name"), Type = "Keyboard", Manufacturer = S(r, "Manufacturer") }))
                .ToList();
        }

        public WindowsDetails GetWindowsDetails()
        {
            var r = Query("SELECT * FROM Win32_OperatingSystem").FirstOrDefault() ?? Row();
            return new WindowsDetails
            {
                Name = S(r, "Caption") ?? Environment.OSVersion.VersionString, Version = S(r, "Version") ?? Environment.OSVersion.Version.ToString(),
                BuildNumber = S(r, "BuildNumber"), Architecture = S(r, "OSArchitecture") ?? (Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"),
                InstallDate = WmiDate(S(r, "InstallDate")), LastBootUpTime = WmiDate(S(r, "LastBootUpTime")),
                RegisteredUser = S(r, "RegisteredUser"), SerialNumber = S(r, "SerialNumber"), ComputerName = Environment.MachineName,
                WindowsDirectory = S(r, "WindowsDirectory") ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows), SystemDirectory = Environment.SystemDirectory,
            };
        }

        public List<ScheduledTask> GetScheduledTasks()
        {
            try
            {
                using (var ts = new TaskService())
                    return ts.AllTasks.Select(t => new ScheduledTask { Name = t.Name, Path = t.Path, State = t.State, LastRunTime = t.LastRunTime, NextRunTime = t.NextRunTime }).ToList();
            }
            catch (Exception e)
            {
                _logger?.Warning("[Hardware monitor] scheduled tasks", e);
                return new List<ScheduledTask>();
            }
        }

        public List<WindowsService> GetWindowsServices()
        {
            try
            {
                return ServiceController.GetServices().Select(s => new WindowsService { Name = s.DisplayName, Status = s.Status }).ToList();
            }
            catch (Exception e)
            {
                _logger?.Warning("[Hardware monitor] services", e);
                return new List<WindowsService>();
            }
        }

        public EnvironmentVariable GetEnvironmentVariables()
        {
            Func<EnvironmentVariableTarget, Dictionary<string, string>> read = target =>
            {
                try
                {
                    return Environment.GetEnvironmentVariables(target).Cast<System.Collections.DictionaryEntry>()
                        .ToDictionary(e => e.Key.ToString(), e => e.Value?.ToString(), StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception) { return new Dictionary<string, string>(); }
            };
            return new EnvironmentVariable { UserVariables = read(EnvironmentVariableTarget.User), SystemVariables = read(EnvironmentVariableTarget.Machine) };
        }

        public RegionSettings GetRegionSettings()
        {
            var culture = CultureInfo.CurrentCulture;
            string country = null, currency = null;
            try
            {
                var region = RegionInfo.CurrentRegion;
                country = region.DisplayName;
                currency = region.CurrencySymbol + " (" + region.ISOCurrencySymbol + ")";
            }
            catch (Exception) { }
            return new RegionSettings
            {
                Language = CultureInfo.CurrentUICulture.DisplayName, Country = country, Currency = currency, TimeZone = TimeZoneInfo.Local.DisplayName,
                ShortDateFormat = culture.DateTimeFormat.ShortDatePattern, LongDateFormat = culture.DateTimeFormat.LongDatePattern,
                TimeFormat = culture.DateTimeFormat.LongTimePattern, DecimalSeparator = culture.NumberFormat.NumberDecimalSeparator,
            };
        }

        public List<SystemFolderInfo> GetSystemFolders()
        {
            var folders = new[]
            {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.Startup,
                Environment.SpecialFolder.Fonts,
            };
            var list = folders.Select(f => new SystemFolderInfo { Name = f.ToString(), Path = Environment.GetFolderPath(f) }).ToList();
            list.Add(new SystemFolderInfo { Name = "Temp", Path = System.IO.Path.GetTempPath() });
            return list.Where(f => !string.IsNullOrEmpty(f.Path)).ToList();
        }

        /// <summary>Each installed .NET Framework: its name, version and service pack or release number.</summary>
        public List<List<string>> GetDotNetVersions()
        {
            var versions = new List<List<string>>();
            try
            {
                using (var ndp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP", false))
                {
                    if (ndp == null) return versions;
                    foreach (var name in ndp.GetSubKeyNames().Where(n => n.StartsWith("v")))
                        using (var key = ndp.OpenSubKey(name, false))
                        {
                            var version = key?.GetValue("Version") as string;
                            if (version != null) versions.Add(new List<string> { name, version, "SP " + (key.GetValue("SP") ?? 0) });
                            foreach (var profile in new[] { "Full", "Client" })
                                using (var sub = key?.OpenSubKey(profile, false))
                                    if (sub?.GetValue("Version") is string v)
                                        versions.Add(new List<string> { name + " " + profile, v, "Release " + (sub.GetValue("Release") ?? "") });
                        }
                }
            }
            catch (Exception e)
            {
                _logger?.Warning("[Hardware monitor] .NET versions", e);
            }
            return versions;
        }

        private List<Dictionary<string, object>> Query(string wql, string scope = null) => WmiQuery.Rows(wql, scope, _logger);

        private static Dictionary<string, object> Row() => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        private static string S(Dictionary<string, object> r, string name) => WmiQuery.Text(r, name);

        private static long L(Dictionary<string, object> r, string name) => WmiQuery.Number(r, name) ?? 0;

        private static bool B(Dictionary<string, object> r, string name) => string.Equals(S(r, name), "True", StringComparison.OrdinalIgnoreCase);

        // WMI dates: "yyyyMMddHHmmss.ffffff+zzz"; the offset is left out.
        private static DateTime? WmiDate(string value)
        {
            DateTime date;
            return value != null && value.Length >= 14 && DateTime.TryParseExact(value.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? date : (DateTime?)null;
        }

        private List<string> WaveDevices(bool playback)
        {
            var names = new List<string>();
            try
            {
                uint count = playback ? waveOutGetNumDevs() : waveInGetNumDevs();
                for (uint i = 0; i < count; i++)
                {
                    var caps = new WAVECAPS();
                    int rc = playback ? waveOutGetDevCaps((UIntPtr)i, ref caps, Marshal.SizeOf(typeof(WAVECAPS))) : waveInGetDevCaps((UIntPtr)i, ref caps, Marshal.SizeOf(typeof(WAVECAPS)));
                    if (rc == 0 && !string.IsNullOrEmpty(caps.szPname)) names.Add(caps.szPname);
                }
            }
            catch (Exception e)
            {
                _logger?.Warning("[Hardware monitor] " + (playback ? "playback" : "recording") + " devices", e);
            }
            return names;
        }

        private static MEMORYSTATUSEX Memory()
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            if (!GlobalMemoryStatusEx(ref status)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return status;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        // The capability record waveOut and waveIn share up to the name (waveOut's tail is not read).
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WAVECAPS
        {
            public ushort wMid;
            public ushort wPid;
            public uint vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string szPname;
            public uint dwFormats;
            public ushort wChannels;
            public ushort wReserved1;
            public uint dwSupport;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        [DllImport("winmm.dll")]
        private static extern uint waveOutGetNumDevs();

        [DllImport("winmm.dll")]
        private static extern uint waveInGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "waveOutGetDevCapsW")]
        private static extern int waveOutGetDevCaps(UIntPtr device, ref WAVECAPS caps, int size);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "waveInGetDevCapsW")]
        private static extern int waveInGetDevCaps(UIntPtr device, ref WAVECAPS caps, int size);
    }
}
