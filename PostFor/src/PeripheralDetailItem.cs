/*
 * Carries one device's descriptive, driver and display fields as strings, numbers and flags, and
 * renders them as a Spanish multi-line text block. Every string property starts empty rather than
 * null.
 */
namespace PostFor
{
    public sealed class PeripheralDetailItem
    {
        public string Name { get; set; } = "";
        public string Manufacturer { get; set; } = "";
        public string Category { get; set; } = "";
        public string RawCategory { get; set; } = "";
        public string Connection { get; set; } = "";
        public string Status { get; set; } = "";
        public string Driver { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string HardwareIds { get; set; } = "";
        public string CompatibleIds { get; set; } = "";
        public string DriverProvider { get; set; } = "";
        public string DriverVersion { get; set; } = "";
        public string DriverDate { get; set; } = "";
        public string InfName { get; set; } = "";
        public string Detail { get; set; } = "";
        public string DisplayResolution { get; set; } = "";
        public bool IsPrimaryDisplay { get; set; }
        public int CurrentRefreshRate { get; set; }
        public int MaxRefreshRate { get; set; }
        public bool IsAdvanced { get; set; }
        /// <summary>
        /// Read-only alias: Class returns RawCategory, so changing RawCategory is the only way to
        /// change it.
        /// </summary>
        public string Class => RawCategory;

        /// <summary>
        /// Builds one line per field as label then value. A blank or whitespace driver, provider,
        /// version or date prints "No informado" or "No informada" instead. Name, manufacturer,
        /// category, status and connection print as stored, even when empty.
        /// </summary>
        public string ToDetailText()
        {
            // The display block is added only when Category starts with "Pantalla" in any case
            // (monitors are "Pantallas"); a zero or negative refresh rate prints as not reported
            // instead of "0 Hz".
            var refreshText = Category.StartsWith("Pantalla", System.StringComparison.OrdinalIgnoreCase)
                ? $"\nResolución: {DisplayResolution}\nFrecuencia actual: {(CurrentRefreshRate > 0 ? $"{CurrentRefreshRate} Hz" : "No informada")}\nFrecuencia máxima informada: {(MaxRefreshRate > 0 ? $"{MaxRefreshRate} Hz" : "No informada")}"
                : "";

            // When the display block is present, it comes after the date line, so monitors get
            // resolution and refresh rates at the end. Example: Category "Pantallas" with
            // CurrentRefreshRate 144 and MaxRefreshRate 0 ends with "Frecuencia actual: 144 Hz"
            // and "Frecuencia máxima informada: No informada".
            return $"Nombre: {Name}\nFabricante: {Manufacturer}\nCategoría: {Category}\nEstado: {Status}\nConexión: {Connection}\nControlador: {(string.IsNullOrWhiteSpace(Driver) ? "No informado" : Driver)}\nProveedor: {(string.IsNullOrWhiteSpace(DriverProvider) ? "No informado" : DriverProvider)}\nVersión: {(string.IsNullOrWhiteSpace(DriverVersion) ? "No informada" : DriverVersion)}\nFecha: {(string.IsNullOrWhiteSpace(DriverDate) ? "No informada" : DriverDate)}{refreshText}";
        }
    }
}
