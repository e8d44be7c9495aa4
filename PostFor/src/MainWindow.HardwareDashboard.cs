/*
 * Turns a hardware inventory JSON string into the text and tooltips of the hardware dashboard,
 * then into a PcProfile object used by the rest of the window. PopulateHardware parses the payload
 * once, reads each section of the root object, fills the labels and tiles, and calls
 * BuildPcProfile with the same root before the parsed document is disposed. The new profile
 * replaces _currentProfile and is passed to the anonymous telemetry service. It also triggers
 * either a full catalog load or a re-check of the already loaded apps and components.
 * BuildPcProfile reads the sections again on its own, so the dashboard texts and the profile do
 * not share any intermediate lists.
 */
using System.Globalization;
using System.Text.Json;
using System.Windows;
using PostFor.Models;
using PostFor.Services;

namespace PostFor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Must run with a JSON payload whose root is an object of named sections;
        /// ExtractJsonPayload is given "{}" as its fallback argument.
        /// </summary>
        private void PopulateHardware(string json)
        {
            using JsonDocument doc = JsonDocument.Parse(ExtractJsonPayload(json, "{}"));
            JsonElement root = doc.RootElement;

            JsonElement os = Child(root, "Windows");
            JsonElement computer = Child(root, "Computer");
            List<JsonElement> cpus = Items(Child(root, "CPU")).ToList();
            // If the CPU section yields no items, one element from CpuFallback is added, so the
            // list is never empty. This keeps cpus[0] from throwing here, and it also keeps
            // cpus.Max in BuildPcProfile from throwing.
            if (cpus.Count == 0) cpus.Add(First(Child(root, "CpuFallback")));
            JsonElement cpu = cpus[0];
            List<JsonElement> gpus = Items(Child(root, "GPU"))
                .Where(item => !string.IsNullOrWhiteSpace(Text(item, "Name")))
                .ToList();
            // JsonElement is a struct, so with no named GPU this is the default element (ValueKind
            // Undefined) rather than null. It is passed on to Text unchanged.
            JsonElement gpu = gpus.FirstOrDefault();
            JsonElement baseBoard = Child(root, "BaseBoard");
            // RAM modules and disks with a zero or missing size are dropped before counting. This
            // keeps them out of the module count, the totals and the uniform-speed checks.
            List<JsonElement> ram = Items(Child(root, "RAM"))
                .Where(item => Number(item, "Capacity") > 0)
                .ToList();
            List<JsonElement> disks = Items(Child(root, "Disks"))
                .Where(item => Number(item, "Size") > 0)
                .ToList();
            JsonElement network = First(Child(root, "Network"));
            JsonElement audio = First(Child(root, "Audio"));
            JsonElement bluetooth = First(Child(root, "Bluetooth"));
            JsonElement monitor = First(Child(root, "Monitors"));
            List<JsonElement> monitorsDetailed = Items(Child(root, "MonitorsDetailed")).ToList();
            JsonElement displayConfig = First(Child(root, "DisplayConfig"));
            List<JsonElement> peripherals = Items(Child(root, "Peripherals")).ToList();

            OsText.Text = CleanDetectedValue(Text(os, "Caption"), "Sistema Operativo");
            BuildText.Text = BuildDetectedSubText(Text(os, "OSArchitecture"), Text(os, "BuildNumber"), "Build");

            // With two or more CPUs, the name lists each distinct model once, compared
            // case-insensitively. For example, two identical sockets give "2 procesadores: X", not
            // "X / X".
            string cpuDetected = cpus.Count <= 1
                ? CleanDetectedValue(Text(cpu, "Name"), "Procesador")
                : $"{cpus.Count} procesadores: {string.Join(" / ", cpus.Select(item => CleanDetectedValue(Text(item, "Name"), "Procesador")).Distinct(StringComparer.OrdinalIgnoreCase))}";
            CpuText.Text = cpuDetected;
            // For several CPUs, cores and threads are summed over all sockets instead of taken
            // from the first.
            CpuSubText.Text = cpus.Count <= 1
                ? BuildCpuSubText(cpu)
                : $"{cpus.Sum(item => IntValue(item, "NumberOfCores"))} núcleos / {cpus.Sum(item => IntValue(item, "NumberOfLogicalProcessors"))} hilos";

            string gpuDetected = gpus.Count <= 1
                ? CleanDetectedValue(Text(gpu, "Name"), "Tarjeta gráfica")
                : $"{gpus.Count} GPU detectadas";
            GpuText.Text = gpuDetected;
            // With more than two GPUs, only the first two names are shown, plus a count of the
            // rest. For example, three GPUs give "A · B +1", and the tooltip below lists all
            // three.
            GpuSubText.Text = gpus.Count <= 1
                ? BuildDetectedSubText("Driver", Text(gpu, "DriverVersion"), "")
                : string.Join(" · ", gpus.Take(2).Select(item => CleanDetectedValue(Text(item, "Name"), "GPU"))) + (gpus.Count > 2 ? $" +{gpus.Count - 2}" : "");
            GpuSubText.ToolTip = gpus.Count > 1
                ? string.Join("\n", gpus.Select(item => CleanDetectedValue(Text(item, "Name"), "GPU")))
                : null;

            double ramBytes = ram.Sum(i => Number(i, "Capacity"));
            // This falls back to the computer's TotalPhysicalMemory only when no module reported a
            // capacity.
            if (ramBytes <= 0) ramBytes = Number(computer, "TotalPhysicalMemory");
            // Bytes are divided by 1024 three times and rounded. For example, 17,045,651,456 bytes
            // is about 15.87, which shows as "16 GB". Math.Round's default midpoint rule rounds to
            // even, so 15.5 and 16.5 both become 16.
            string ramTotal = ramBytes > 0 ? $"{Math.Round(ramBytes / 1024.0 / 1024.0 / 1024.0)} GB" : "No detectado";
            // The configured clock is looked up separately from the rated speed, so the sub-text
            // can show both. Either one becomes an empty string below when UniformRamSpeed returns
            // null.
            int? ramSpeed = UniformRamSpeed(ram, "Speed");
            int? ramConfiguredSpeed = UniformRamSpeed(ram, "ConfiguredClockSpeed");
            string ramTypeDetected = ResolveRamMemoryType(ram);
            RamText.Text = ramTypeDetected == null ? ramTotal : $"{ramTotal} {ramTypeDetected}";
            string speedText = ramSpeed?.ToString(CultureInfo.InvariantCulture) ?? "";
            string configuredSpeedText = ramConfiguredSpeed?.ToString(CultureInfo.InvariantCulture) ?? "";
            RamSubText.Text = BuildRamSubText(speedText, configuredSpeedText, ram.Count, ramTypeDetected);

            // The storage title and sub-text branch on the same count. One disk shows its model
            // and size, and several show a count and the summed size in GB.
            StorageText.Text = disks.Count switch
            {
                0 => "Almacenamiento no detectado",
                1 => CleanDetectedValue(Text(disks[0], "Model"), "Almacenamiento"),
                _ => $"{disks.Count} unidades detectadas"
            };
            StorageSubText.Text = disks.Count switch
            {
                0 => "Capacidad no disponible",
                1 => $"{Math.Round(Number(disks[0], "Size") / 1024.0 / 1024.0 / 1024.0)} GB",
                _ => $"{Math.Round(disks.Sum(disk => Number(disk, "Size")) / 1024.0 / 1024.0 / 1024.0)} GB en total"
            };
            StorageSubText.ToolTip = disks.Count > 1
                ? string.Join(
                    "\n",
                    disks.Select(disk => $"{CleanDetectedValue(Text(disk, "Model"), "Disco")}: {Math.Round(Number(disk, "Size") / 1024.0 / 1024.0 / 1024.0)} GB"))
                : null;
            // Manufacturer and product are joined with a space before cleaning, so the cleaned
            // value gets a string even when both parts are empty.
            BoardText.Text = CleanDetectedValue(Text(baseBoard, "Manufacturer") + " " + Text(baseBoard, "Product"), "Placa madre");
            BoardMemoryTypeText.Text = ramTypeDetected == null ? "" : "Memoria instalada: " + ramTypeDetected;
            BoardMemoryTypeText.Visibility = ramTypeDetected == null ? Visibility.Collapsed : Visibility.Visible;
            NetworkText.Text = CleanDetectedValue(Text(network, "Name"), "Red / Wi-Fi");

            SetHardwareTile(HwCpuText, HwCpuStatusText, cpuDetected);
            SetHardwareTile(HwGpuText, HwGpuStatusText, gpuDetected);
            SetHardwareTile(HwBoardText, HwBoardStatusText, BoardText.Text);
            SetHardwareTile(HwRamText, HwRamStatusText, ramTotal);
            // These assignments come after the SetHardwareTile calls, so they are the last values
            // written to the RAM and board status texts whenever a memory type is known.
            if (ramTypeDetected != null)
            {
                HwRamStatusText.Text = $"{ramTypeDetected} · {ram.Count} módulo(s)";
                HwBoardStatusText.Text = "Usa " + ramTypeDetected;
            }
            // The network, audio and Bluetooth tiles take the first item of their own root
            // sections. They do not use the peripheral categories that BuildPcProfile assigns.
            SetHardwareTile(HwNetworkText, HwNetworkStatusText, NetworkText.Text);
            SetHardwareTile(HwAudioText, HwAudioStatusText, CleanDetectedValue(Text(audio, "Name"), "Audio"));
            SetHardwareTile(HwBluetoothText, HwBluetoothStatusText, CleanDetectedValue(Text(bluetooth, "FriendlyName"), "Bluetooth"));
            PeripheralsSummaryText.Text = BuildPeripheralsSummary(peripherals, monitor, displayConfig, monitorsDetailed);
            PopulatePeripheralCards(peripherals, monitor, displayConfig, monitorsDetailed);

            // The profile is built from root while the document is still alive. It replaces
            // _currentProfile before the compatibility pass below runs.
            _currentProfile = BuildPcProfile(root);
            // The send task is discarded and not awaited, so the dashboard update goes on without
            // waiting for the telemetry call.
            _ = _anonymousTelemetryService.SendHardwareAsync(_currentProfile, BuildAnonymousApplicationInventory());

            // If either catalog list is empty, the whole catalog is loaded. Otherwise the existing
            // apps get their compatibility applied again, and a state refresh is queued.
            if (_apps.Count == 0 || _components.Count == 0)
            {
                LoadCatalog();
            }
            else
            {
                foreach (AppCatalogItem item in _apps) ApplyCompatibility(item);
                ApplyComponentProfile(false);
                QueueCatalogStateRefresh();
            }
            RefreshModuleViews();
            WriteLog("Dashboard de hardware actualizado.");
        }

        /// <summary>
        /// Builds the profile from the parsed root, repeating the section filters that
        /// PopulateHardware uses so that both agree on which RAM modules, disks and GPUs count.
        /// LastUpdated uses local time with its offset.
        /// </summary>
        private PcProfile BuildPcProfile(JsonElement root)
        {
            JsonElement os = Child(root, "Windows");
            JsonElement computer = Child(root, "Computer");
            List<JsonElement> cpus = Items(Child(root, "CPU")).ToList();
            if (cpus.Count == 0) cpus.Add(First(Child(root, "CpuFallback")));
            JsonElement cpu = cpus[0];
            JsonElement baseBoard = Child(root, "BaseBoard");
            JsonElement bios = Child(root, "BIOS");
            List<JsonElement> ram = Items(Child(root, "RAM")).Where(item => Number(item, "Capacity") > 0).ToList();
            List<JsonElement> disks = Items(Child(root, "Disks")).Where(item => Number(item, "Size") > 0).ToList();
            List<JsonElement> volumes = Items(Child(root, "Volumes")).ToList();
            List<JsonElement> monitorsDetailed = Items(Child(root, "MonitorsDetailed")).ToList();
            List<JsonElement> peripherals = Items(Child(root, "Peripherals")).ToList();
            List<JsonElement> installedApps = Items(Child(root, "InstalledApps")).ToList();
            double ramBytes = ram.Sum(i => Number(i, "Capacity"));
            if (ramBytes <= 0) ramBytes = Number(computer, "TotalPhysicalMemory");

            PcProfile pc = new()
            {
                LastUpdated = DateTimeOffset.Now,
                ComputerName = CleanDetectedValue(Text(computer, "Name", Environment.MachineName), "Equipo"),
                ComputerSystem = new() { Manufacturer = Text(computer, "Manufacturer", "No disponible"), Model = Text(computer, "Model", "No disponible"), PcSystemType = IntValue(computer, "PCSystemType"), PcSystemTypeEx = IntValue(computer, "PCSystemTypeEx") },
                OperatingSystem = new() { Name = CleanDetectedValue(Text(os, "Caption"), "Windows"), Version = Text(os, "Version", "No disponible"), Build = Text(os, "BuildNumber", "No disponible"), Architecture = Text(os, "OSArchitecture", "No disponible"), SystemDrive = Text(os, "SystemDrive", "") },
                Cpu = new() { Name = cpus.Count <= 1 ? CleanDetectedValue(Text(cpu, "Name"), "Procesador") : $"{cpus.Count} procesadores: {string.Join(" / ", cpus.Select(item => CleanDetectedValue(Text(item, "Name"), "Procesador")).Distinct(StringComparer.OrdinalIgnoreCase))}", Manufacturer = Text(cpu, "Manufacturer", "No disponible"), Cores = cpus.Sum(item => IntValue(item, "NumberOfCores")), Threads = cpus.Sum(item => IntValue(item, "NumberOfLogicalProcessors")), MaxClockMhz = cpus.Max(item => IntValue(item, "MaxClockSpeed")) },
                Motherboard = new() { Manufacturer = Text(baseBoard, "Manufacturer", "No detectado"), Model = Text(baseBoard, "Product", "No detectado") },
                Bios = new() { Manufacturer = Text(bios, "Manufacturer", "No disponible"), Version = Text(bios, "SMBIOSBIOSVersion", "No disponible"), ReleaseDate = Text(bios, "ReleaseDate", "No disponible") }
            };
            foreach (JsonElement item in Items(Child(root, "GPU")).Where(item => !string.IsNullOrWhiteSpace(Text(item, "Name"))))
            {
                // VramBytes is always set to 0 here. The vendor is guessed from the name joined
                // with AdapterCompatibility.
                pc.Gpus.Add(new GpuInfo { Name = CleanDetectedValue(Text(item, "Name"), "GPU"), Manufacturer = GuessVendor(Text(item, "Name") + " " + Text(item, "AdapterCompatibility")), DriverVersion = Text(item, "DriverVersion", "No disponible"), VramBytes = 0 });
            }
            // Each module's memory type comes from running ResolveRamMemoryType on a one-element
            // array. The slot uses DeviceLocator and passes BankLabel as the default.
            pc.Ram = new() { TotalBytes = (long)ramBytes, ModuleCount = ram.Count, MemoryType = ResolveRamMemoryType(ram) ?? "", ReportedSpeedMhz = UniformRamSpeed(ram, "Speed"), ConfiguredSpeedMhz = UniformRamSpeed(ram, "ConfiguredClockSpeed"), Modules = ram.Select(i => new RamModuleInfo { Manufacturer = Text(i, "Manufacturer", "No disponible"), PartNumber = Text(i, "PartNumber", "No disponible"), CapacityBytes = (long)Number(i, "Capacity"), MemoryType = ResolveRamMemoryType(new[] { i }) ?? "", SpeedMhz = NullableInt(Text(i, "Speed", "")), ConfiguredClockSpeedMhz = NullableInt(Text(i, "ConfiguredClockSpeed", "")), Slot = Text(i, "DeviceLocator", Text(i, "BankLabel", "No disponible")) }).ToList() };
            foreach (JsonElement volume in volumes)
            {
                long total = (long)Number(volume, "Size");
                // This separates a missing or null FreeSpace from a real zero. A missing value is
                // stored as -1, while a reported value is clamped into 0..total. For example, 600
                // GB free reported on a 500 GB volume is stored as 500 GB.
                bool hasFreeSpace = volume.ValueKind == JsonValueKind.Object && volume.TryGetProperty("FreeSpace", out JsonElement freeElement) && freeElement.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
                long free = hasFreeSpace ? (long)Number(volume, "FreeSpace") : -1;
                string drive = Text(volume, "DeviceID", "").Trim();
                // Volumes are skipped when they have no DeviceID after trimming or a size of zero
                // or less.
                if (!string.IsNullOrWhiteSpace(drive) && total > 0) pc.Volumes.Add(new VolumeInfo { DriveLetter = drive, Label = Text(volume, "VolumeName", ""), SizeBytes = total, FreeBytes = free < 0 ? -1 : Math.Clamp(free, 0L, total), DriveType = IntValue(volume, "DriveType") });
            }
            foreach (JsonElement disk in disks)
            {
                double total = Number(disk, "Size");
                pc.Storage.Add(new StorageInfo { Model = CleanDetectedValue(Text(disk, "Model"), "Disco"), InterfaceType = Text(disk, "InterfaceType", "No disponible"), MediaType = Text(disk, "MediaType", "No disponible"), SizeBytes = (long)total });
            }
            // Live display modes are read once and matched to each monitor by comparing DeviceName
            // with InstanceId, ignoring case. When nothing matches, the width, height and refresh
            // rate are parsed from the monitor's detail text. The maximum refresh rate has no
            // fallback and becomes 0.
            List<DisplayModeInfo> displayModes = DisplayModeProbeService.Read();
            foreach (var monitor in BuildMonitorDetails(monitorsDetailed, First(Child(root, "Monitors")), First(Child(root, "DisplayConfig"))))
            {
                DisplayModeInfo? mode = displayModes.FirstOrDefault(item => item.DeviceName.Equals(monitor.InstanceId, StringComparison.OrdinalIgnoreCase));
                // The primary flag is the one BuildMonitorDetails resolved for the monitor.
                pc.Monitors.Add(new MonitorInfo { Name = monitor.Name, Manufacturer = monitor.Manufacturer, DeviceName = monitor.InstanceId, Width = mode?.Width ?? ExtractResolutionWidth(monitor.Detail), Height = mode?.Height ?? ExtractResolutionHeight(monitor.Detail), RefreshRate = mode?.CurrentRefreshRate ?? ExtractRefreshRate(monitor.Detail), MaxRefreshRateAtCurrentResolution = mode?.MaxRefreshRateAtCurrentResolution ?? 0, IsPrimary = monitor.IsPrimaryDisplay });
            }
            foreach (JsonElement item in peripherals)
            {
                string name = Text(item, "FriendlyName");
                // Peripherals without a FriendlyName are left out of every list.
                if (string.IsNullOrWhiteSpace(name)) continue;
                DeviceInfo device = new() { Name = CleanDetectedValue(name, "Dispositivo"), Manufacturer = NormalizeDeviceManufacturer(Text(item, "Manufacturer", "No disponible")), Category = GuessCategory(name + " " + Text(item, "Class")), Status = Text(item, "Status", "No disponible"), HardwareId = Text(item, "InstanceId", "") };
                // Each device goes to exactly one list based on its guessed category: "Red" goes
                // to Network, audio-like categories go to Audio, "Bluetooth" goes to Bluetooth,
                // and everything else goes to Peripherals.
                if (device.Category == "Red") pc.Network.Add(device); else if (device.Category is "Audio" or "Headset" or "Micrófono") pc.Audio.Add(device); else if (device.Category == "Bluetooth") pc.Bluetooth.Add(device); else pc.Peripherals.Add(device);
            }
            foreach (JsonElement program in installedApps)
            {
                // Program names are trimmed, and blank ones are skipped. Duplicate names are kept
                // as separate entries.
                string name = Text(program, "Name", "").Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;
                pc.InstalledApps.Add(new InstalledProgramInfo { Name = name, Version = Text(program, "Version", ""), Publisher = Text(program, "Publisher", ""), InstallLocation = Text(program, "InstallLocation", ""), UninstallCommand = Text(program, "UninstallCommand", "") });
            }
            return pc;
        }
    }
}
