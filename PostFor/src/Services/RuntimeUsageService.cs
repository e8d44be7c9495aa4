/*
 * Samples machine load for a health snapshot: CPU, RAM, GPU, disk and network. Each public read
 * takes a first CPU and network sample and starts the GPU, temperature, CIM counter and PDH probes
 * in parallel. It then waits 550 ms and takes second samples, so rates come from the difference
 * between the two. Values from the probes are merged by a fixed precedence, and each source label
 * follows the same precedence as its value. The CIM counters come from a PowerShell script whose
 * parsed result sits in a static cache shared by both read methods and guarded by a semaphore.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PostFor.Models;

namespace PostFor.Services
{
    public static class RuntimeUsageService
    {
        /// <summary>
        /// The two 32-bit halves of a 64-bit time count returned by GetSystemTimes. ToUInt64 joins
        /// them back together.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileTime
        {
            public uint Low;
            public uint High;
        }

        /// <summary>
        /// Filled by GlobalMemoryStatusEx, which writes by position. Field order and types must
        /// stay as they are, and Length must hold the size of the whole struct before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemTimes(out FileTime idleTime, out FileTime kernelTime, out FileTime userTime);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        /// <summary>
        /// Full read. The four probe tasks run during the 550 ms delay, so the call takes roughly
        /// the longer of the delay and the slowest probe, not their sum.
        /// </summary>
        public static async Task<HealthRuntimeSnapshot> ReadAsync()
        {
            var firstCpu = ReadCpuTimes();
            var firstNetwork = CapturePrimaryNetworkSample();
            var nvidiaTelemetryTask = NvidiaSmiProbe.ReadSnapshotAsync();
            var windowsTemperatureTask = WindowsGpuTemperatureProbe.ReadAllAsync();
            var windowsCountersTask = TryReadWindowsRuntimeCountersAsync();
            var diskUsageTask = WindowsPdhProbe.TryReadDiskUsageAsync();
            // This is the sampling window for both the CPU and network deltas. A shorter wait
            // gives noisier rates, and a zero-length window would make CalculateNetworkUsage
            // return null.
            await Task.Delay(550);
            var secondCpu = ReadCpuTimes();
            var secondNetwork = CapturePrimaryNetworkSample();
            // Length is set before the call so the API knows the buffer size. If the call fails,
            // RAM percent becomes null and both byte counts become 0.
            var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            var memoryOk = GlobalMemoryStatusEx(ref memory);
            double? cpuUsage = null;

            // Busy share is the total time delta minus the idle delta, over the total. For
            // example, idle rising by 4,000,000 and total by 5,000,000 gives 1,000,000 * 100 /
            // 5,000,000 = 20 %. The result stays null when either sample failed or no time
            // elapsed.
            if (firstCpu is not null && secondCpu is not null)
            {
                var idle = secondCpu.Value.IdleTime - firstCpu.Value.IdleTime;
                var total = secondCpu.Value.TotalTime - firstCpu.Value.TotalTime;
                if (total > 0)
                    cpuUsage = Math.Clamp((total - idle) * 100.0 / total, 0, 100);
            }

            // The probes are awaited only after the second samples are taken, so their run time
            // does not stretch the CPU and network window.
            var nvidiaTelemetry = await nvidiaTelemetryTask;
            var windowsTemperatures = await windowsTemperatureTask;
            var windowsTemperature = WindowsGpuTemperatureProbe.SelectSummaryReading(windowsTemperatures);
            var windowsCounters = await windowsCountersTask;
            var diskUsage = await diskUsageTask;
            var networkUsage = CalculateNetworkUsage(firstNetwork, secondNetwork);

            // Precedence: GPU use comes from NvidiaSmiProbe first, then the CIM engine counters.
            // Disk comes from CIM, then PDH. Network comes from the interface byte counters, then
            // the CIM total.
            var gpu = nvidiaTelemetry?.UtilizationPercent ?? windowsCounters.GpuPercent;
            var disk = windowsCounters.DiskPercent ?? diskUsage;
            var networkThroughput = networkUsage?.BytesPerSecond ?? windowsCounters.NetworkBytesPerSecond;

            // Each source string is chosen by the same null checks as its value, so the label
            // names the probe that actually supplied the number. RAM example: 16 GiB total with 4
            // GiB available gives 12 GiB used and 75 %.
            return new HealthRuntimeSnapshot
            {
                CpuUsagePercent = cpuUsage,
                RamUsagePercent = memoryOk && memory.TotalPhys > 0
                    ? (memory.TotalPhys - memory.AvailPhys) * 100.0 / memory.TotalPhys
                    : null,
                TotalRamBytes = memoryOk ? (long)memory.TotalPhys : 0,
                UsedRamBytes = memoryOk ? (long)(memory.TotalPhys - memory.AvailPhys) : 0,
                GpuUsagePercent = gpu,
                GpuTemperatureCelsius = nvidiaTelemetry?.TemperatureCelsius ?? windowsTemperature?.Celsius,
                GpuTemperatureSource = nvidiaTelemetry?.TemperatureCelsius is not null
                    ? "NVIDIA SMI oficial"
                    : windowsTemperature is not null
                        ? $"Windows WDDM: {windowsTemperature.AdapterName}"
                        : "No disponible",
                GpuUsageSource = nvidiaTelemetry?.UtilizationPercent is not null
                    ? "NVIDIA SMI oficial"
                    : windowsCounters.GpuPercent is not null
                        ? "Motores GPU de Windows"
                        : "No disponible",
                DiskUsagePercent = disk,
                DiskReadBytesPerSecond = windowsCounters.DiskReadBytesPerSecond,
                DiskWriteBytesPerSecond = windowsCounters.DiskWriteBytesPerSecond,
                DiskQueueLength = windowsCounters.DiskQueueLength,
                DiskUsageSource = windowsCounters.DiskPercent is not null
                    ? "CIM de rendimiento de Windows"
                    : diskUsage is not null
                        ? "Contador PDH nativo de Windows"
                        : "No disponible",
                NetworkBytesPerSecond = networkThroughput,
                NetworkReceiveBytesPerSecond = networkUsage?.ReceiveBytesPerSecond,
                NetworkSendBytesPerSecond = networkUsage?.SendBytesPerSecond,
                NetworkLinkSpeedBitsPerSecond = networkUsage?.LinkSpeedBitsPerSecond,
                NetworkInterfaceName = networkUsage?.InterfaceName ?? "",
                NetworkUsageSource = networkUsage is not null
                    ? $"Interfaz activa de Windows: {networkUsage.InterfaceName}"
                    : windowsCounters.NetworkBytesPerSecond is not null
                        ? "CIM de red de Windows"
                        : "No disponible"
            };
        }

        /// <summary>
        /// Lectura pasiva para el polling durante la partida.
        /// </summary>
        public static async Task<HealthRuntimeSnapshot> ReadPassiveAsync()
        {
            // Same flow as ReadAsync, with longer minimum cache windows so repeated polling reuses
            // recent probe results. NvidiaSmiProbe is also called with runIfMissing set to false.
            var firstCpu = ReadCpuTimes();
            var firstNetwork = CapturePrimaryNetworkSample();
            var nvidiaTelemetryTask = NvidiaSmiProbe.ReadSnapshotAsync(
                runIfMissing: false,
                minimumCacheDuration: TimeSpan.FromSeconds(20));
            var windowsTemperatureTask = WindowsGpuTemperatureProbe.ReadAllAsync(
                minimumCacheDuration: TimeSpan.FromSeconds(20));
            // A 30-second minimum means that any counter result cached by either read method
            // within the last 30 seconds is returned without running PowerShell again.
            var windowsCountersTask = TryReadWindowsRuntimeCountersAsync(
                minimumCacheDuration: TimeSpan.FromSeconds(30));
            var diskUsageTask = WindowsPdhProbe.TryReadDiskUsageAsync();
            await Task.Delay(550);
            var secondCpu = ReadCpuTimes();
            var secondNetwork = CapturePrimaryNetworkSample();
            var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            var memoryOk = GlobalMemoryStatusEx(ref memory);
            double? cpuUsage = null;

            if (firstCpu is not null && secondCpu is not null)
            {
                var idle = secondCpu.Value.IdleTime - firstCpu.Value.IdleTime;
                var total = secondCpu.Value.TotalTime - firstCpu.Value.TotalTime;
                if (total > 0)
                    cpuUsage = Math.Clamp((total - idle) * 100.0 / total, 0, 100);
            }

            var nvidiaTelemetry = await nvidiaTelemetryTask;
            var windowsTemperatures = await windowsTemperatureTask;
            var windowsTemperature = WindowsGpuTemperatureProbe.SelectSummaryReading(windowsTemperatures);
            var windowsCounters = await windowsCountersTask;
            var diskUsage = await diskUsageTask;
            var networkUsage = CalculateNetworkUsage(firstNetwork, secondNetwork);

            var gpu = nvidiaTelemetry?.UtilizationPercent ?? windowsCounters.GpuPercent;
            var disk = windowsCounters.DiskPercent ?? diskUsage;
            var networkThroughput = networkUsage?.BytesPerSecond ?? windowsCounters.NetworkBytesPerSecond;

            return new HealthRuntimeSnapshot
            {
                CpuUsagePercent = cpuUsage,
                RamUsagePercent = memoryOk && memory.TotalPhys > 0
                    ? (memory.TotalPhys - memory.AvailPhys) * 100.0 / memory.TotalPhys
                    : null,
                TotalRamBytes = memoryOk ? (long)memory.TotalPhys : 0,
                UsedRamBytes = memoryOk ? (long)(memory.TotalPhys - memory.AvailPhys) : 0,
                GpuUsagePercent = gpu,
                GpuTemperatureCelsius = nvidiaTelemetry?.TemperatureCelsius ?? windowsTemperature?.Celsius,
                GpuTemperatureSource = nvidiaTelemetry?.TemperatureCelsius is not null
                    ? "NVIDIA SMI oficial"
                    : windowsTemperature is not null
                        ? $"Windows WDDM: {windowsTemperature.AdapterName}"
                        : "No disponible",
                GpuUsageSource = nvidiaTelemetry?.UtilizationPercent is not null
                    ? "NVIDIA SMI oficial (lectura segura durante la partida)"
                    : windowsCounters.GpuPercent is not null
                        ? "Motores GPU de Windows (lectura pasiva)"
                        : "No disponible",
                DiskUsagePercent = disk,
                DiskReadBytesPerSecond = windowsCounters.DiskReadBytesPerSecond,
                DiskWriteBytesPerSecond = windowsCounters.DiskWriteBytesPerSecond,
                DiskQueueLength = windowsCounters.DiskQueueLength,
                DiskUsageSource = windowsCounters.DiskPercent is not null
                    ? "CIM de rendimiento de Windows (lectura pasiva)"
                    : diskUsage is not null
                        ? "Contador PDH nativo de Windows"
                        : "No disponible",
                NetworkBytesPerSecond = networkThroughput,
                NetworkReceiveBytesPerSecond = networkUsage?.ReceiveBytesPerSecond,
                NetworkSendBytesPerSecond = networkUsage?.SendBytesPerSecond,
                NetworkLinkSpeedBitsPerSecond = networkUsage?.LinkSpeedBitsPerSecond,
                NetworkInterfaceName = networkUsage?.InterfaceName ?? "",
                NetworkUsageSource = networkUsage is not null
                    ? $"Interfaz activa de Windows: {networkUsage.InterfaceName}"
                    : windowsCounters.NetworkBytesPerSecond is not null
                        ? "CIM de red de Windows"
                        : "No disponible"
            };
        }

        /// <summary>
        /// The semaphore lets only one PowerShell refresh run at a time. The cached-at time starts
        /// at MinValue, so the first call always refreshes. Both fields are shared by every caller.
        /// </summary>
        private static readonly SemaphoreSlim WindowsCounterLock = new(1, 1);
        private static readonly TimeSpan WindowsCounterCacheDuration = TimeSpan.FromSeconds(8);
        private static WindowsRuntimeCounters _cachedWindowsCounters = new();
        private static DateTimeOffset _windowsCountersCachedAt = DateTimeOffset.MinValue;

        /// <summary>
        /// Deserialized from the script's JSON by property name. A property stays null when its
        /// section of the script failed or produced no data.
        /// </summary>
        private sealed class WindowsRuntimeCounters
        {
            public double? GpuPercent { get; set; }
            public double? DiskPercent { get; set; }
            public double? DiskReadBytesPerSecond { get; set; }
            public double? DiskWriteBytesPerSecond { get; set; }
            public double? DiskQueueLength { get; set; }
            public double? NetworkBytesPerSecond { get; set; }
        }

        /// <summary>
        /// Returns cached counters while they are younger than the caller's window, which defaults
        /// to 8 seconds. Empty results from failures are cached as well, so a failing script is
        /// retried only after the window expires.
        /// </summary>
        private static async Task<WindowsRuntimeCounters> TryReadWindowsRuntimeCountersAsync(
            TimeSpan? minimumCacheDuration = null)
        {
            var cacheDuration = minimumCacheDuration ?? WindowsCounterCacheDuration;
            // This fast path reads the cache without taking the lock.
            if (DateTimeOffset.UtcNow - _windowsCountersCachedAt < cacheDuration)
                return _cachedWindowsCounters;

            await WindowsCounterLock.WaitAsync();
            try
            {
                // The age is checked again under the lock. A caller that waited while another
                // caller refreshed then takes that fresh result instead of starting a second
                // PowerShell run.
                if (DateTimeOffset.UtcNow - _windowsCountersCachedAt < cacheDuration)
                    return _cachedWindowsCounters;

                // Each of the script's three try blocks fails on its own, so a missing disk,
                // network or GPU class leaves only its own fields null. GPU engine names have
                // their process prefix removed, which makes per-process loads on the same engine
                // add up, and the busiest engine is reported. For example, two processes at 30 and
                // 25 on one 3D engine plus a copy engine at 10 gives 55. Percentages are rounded
                // and clamped to 0–100, and byte rates are floored at 0.
                var output = await ProcessService.RunPowerShellAsync("""
                    [Console]::OutputEncoding = [System.Text.Encoding]::UTF8
                    $OutputEncoding = [System.Text.Encoding]::UTF8
                    $disk = $null
                    $diskRead = $null
                    $diskWrite = $null
                    $diskQueue = $null
                    $network = $null
                    $gpu = $null
                    try {
                      $diskSample = Get-CimInstance Win32_PerfFormattedData_PerfDisk_PhysicalDisk -Filter "Name='_Total'" -ErrorAction Stop | Select-Object -First 1
                      if ($null -ne $diskSample) {
                        $disk = [double]$diskSample.PercentDiskTime
                        $diskRead = [double]$diskSample.DiskReadBytesPersec
                        $diskWrite = [double]$diskSample.DiskWriteBytesPersec
                        $diskQueue = [double]$diskSample.CurrentDiskQueueLength
                      }
                    } catch {}
                    try {
                      $networkSamples = @(Get-CimInstance Win32_PerfFormattedData_Tcpip_NetworkInterface -ErrorAction Stop)
                      if ($networkSamples.Count -gt 0) { $network = [double](($networkSamples | Measure-Object -Property BytesTotalPersec -Sum).Sum) }
                    } catch {}
                    try {
                      $engineTotals = @{}
                      @(Get-CimInstance Win32_PerfFormattedData_GPUPerformanceCounters_GPUEngine -ErrorAction Stop) | Where-Object {
                        $_.Name -match 'engtype_(3D|Compute|Copy|VideoDecode|VideoEncode)'
                      } | ForEach-Object {
                        $key = ([string]$_.Name) -replace '^pid_\d+_', ''
                        if(-not $engineTotals.ContainsKey($key)) { $engineTotals[$key] = 0.0 }
                        $engineTotals[$key] += [double]$_.UtilizationPercentage
                      }
                      if($engineTotals.Count -gt 0) {
                        $gpu = [double](($engineTotals.Values | Measure-Object -Maximum).Maximum)
                      }
                    } catch {}
                    [ordered]@{
                      GpuPercent = if ($null -ne $gpu) { [math]::Min([math]::Max([math]::Round($gpu, 1), 0), 100) } else { $null }
                      DiskPercent = if ($null -ne $disk) { [math]::Min([math]::Max([math]::Round($disk, 1), 0), 100) } else { $null }
                      DiskReadBytesPerSecond = if ($null -ne $diskRead) { [math]::Max([math]::Round($diskRead, 0), 0) } else { $null }
                      DiskWriteBytesPerSecond = if ($null -ne $diskWrite) { [math]::Max([math]::Round($diskWrite, 0), 0) } else { $null }
                      DiskQueueLength = if ($null -ne $diskQueue) { [math]::Max([math]::Round($diskQueue, 2), 0) } else { $null }
                      NetworkBytesPerSecond = if ($null -ne $network) { [math]::Max([math]::Round($network, 0), 0) } else { $null }
                    } | ConvertTo-Json -Compress
                    """, timeoutSeconds: 8);

                // Only the text from the first '{' to the last '}' is parsed, so any extra lines
                // PowerShell prints before or after the JSON are ignored.
                var start = output.IndexOf('{');
                var end = output.LastIndexOf('}');
                if (start < 0 || end <= start)
                {
                    // No JSON object was found. An empty result is cached and returned, so every
                    // field is null and the callers fall back or report no source.
                    _cachedWindowsCounters = new WindowsRuntimeCounters();
                    _windowsCountersCachedAt = DateTimeOffset.UtcNow;
                    return _cachedWindowsCounters;
                }

                // Property names are matched without regard to case. A literal JSON null
                // deserializes to null and is replaced by an empty result.
                _cachedWindowsCounters = JsonSerializer.Deserialize<WindowsRuntimeCounters>(
                    output[start..(end + 1)],
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new WindowsRuntimeCounters();
                _windowsCountersCachedAt = DateTimeOffset.UtcNow;
                return _cachedWindowsCounters;
            }
            catch
            {
                // Any exception, from the script run or from parsing, is also cached as an empty
                // result, so the next attempt waits out the cache window.
                _cachedWindowsCounters = new WindowsRuntimeCounters();
                _windowsCountersCachedAt = DateTimeOffset.UtcNow;
                return _cachedWindowsCounters;
            }
            finally
            {
                // The finally block releases the lock on every path, including the early return
                // from the second cache check.
                WindowsCounterLock.Release();
            }
        }

        /// <summary>
        /// One reading of an adapter's cumulative byte counters at a point in time. Two readings
        /// are needed to get a rate.
        /// </summary>
        private sealed record NetworkRuntimeSample(
            DateTimeOffset Timestamp,
            string InterfaceId,
            string InterfaceName,
            long LinkSpeedBitsPerSecond,
            long BytesReceived,
            long BytesSent);

        /// <summary>
        /// Rates derived from two samples of the same adapter, in bytes per second. Link speed is
        /// in bits per second.
        /// </summary>
        private sealed record NetworkRuntimeValue(
            double BytesPerSecond,
            double ReceiveBytesPerSecond,
            double SendBytesPerSecond,
            long LinkSpeedBitsPerSecond,
            string InterfaceName);

        /// <summary>
        /// Picks one active adapter, skipping loopback and tunnel types. Adapters with a gateway
        /// come first, then faster ones, and a negative Speed is treated as 0. The first candidate
        /// whose statistics can be read wins. Null is returned when none qualifies or enumeration
        /// throws.
        /// </summary>
        private static NetworkRuntimeSample? CapturePrimaryNetworkSample()
        {
            try
            {
                var candidates = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(item => item.OperationalStatus == OperationalStatus.Up)
                    .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(item => item.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                    .Select(item => new { Adapter = item, HasGateway = TryHasGateway(item), Speed = Math.Max(item.Speed, 0L) })
                    .OrderByDescending(item => item.HasGateway)
                    .ThenByDescending(item => item.Speed)
                    .ToList();

                foreach (var item in candidates)
                {
                    // When one adapter's statistics throw, the loop moves on to the next candidate
                    // rather than failing the whole sample.
                    try
                    {
                        var stats = item.Adapter.GetIPStatistics();
                        return new NetworkRuntimeSample(
                            DateTimeOffset.UtcNow,
                            item.Adapter.Id,
                            item.Adapter.Name,
                            item.Speed,
                            stats.BytesReceived,
                            stats.BytesSent);
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Used only for ordering. An adapter whose IP properties cannot be read is treated as
        /// having no gateway.
        /// </summary>
        private static bool TryHasGateway(NetworkInterface adapter)
        {
            try
            {
                return adapter.GetIPProperties().GatewayAddresses.Any(item => item.Address is not null);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null unless both samples exist and come from the same adapter ID. This keeps the
        /// two readings from being mixed when the preferred adapter changes between samples.
        /// Negative deltas are floored at 0. For example, 550,000 bytes received over 0.55 s gives
        /// 1,000,000 B/s.
        /// </summary>
        private static NetworkRuntimeValue? CalculateNetworkUsage(NetworkRuntimeSample? first, NetworkRuntimeSample? second)
        {
            if (first is null || second is null || !first.InterfaceId.Equals(second.InterfaceId, StringComparison.OrdinalIgnoreCase))
                return null;

            var elapsedSeconds = (second.Timestamp - first.Timestamp).TotalSeconds;
            if (elapsedSeconds <= 0)
                return null;

            var receiveDelta = Math.Max(second.BytesReceived - first.BytesReceived, 0);
            var sendDelta = Math.Max(second.BytesSent - first.BytesSent, 0);
            return new NetworkRuntimeValue(
                BytesPerSecond: (receiveDelta + sendDelta) / elapsedSeconds,
                ReceiveBytesPerSecond: receiveDelta / elapsedSeconds,
                SendBytesPerSecond: sendDelta / elapsedSeconds,
                LinkSpeedBitsPerSecond: second.LinkSpeedBitsPerSecond,
                InterfaceName: second.InterfaceName);
        }

        /// <summary>
        /// Returns null when GetSystemTimes fails, which makes ReadAsync leave CPU usage null.
        /// Total is kernel plus user time, and the caller subtracts idle from it.
        /// </summary>
        private static (ulong IdleTime, ulong TotalTime)? ReadCpuTimes()
        {
            if (!GetSystemTimes(out var idle, out var kernel, out var user))
                return null;

            return (ToUInt64(idle), ToUInt64(kernel) + ToUInt64(user));
        }

        /// <summary>
        /// Shifts the high half up 32 bits and ORs in the low half. For example, High = 1 and Low =
        /// 5 give 4,294,967,301.
        /// </summary>
        private static ulong ToUInt64(FileTime value) => ((ulong)value.High << 32) | value.Low;
    }
}
