namespace PostFor.Models;

/// <summary>
/// Flat card texts produced by SystemScanner. A new instance holds the display defaults shown
/// when the hardware JSON cannot be read.
/// </summary>
public sealed class HardwareSnapshot
{
    public string Windows { get; set; } = "Windows";
    public string WindowsBuild { get; set; } = "Build no disponible";
    public string Cpu { get; set; } = "No detectado";
    public string CpuDetail { get; set; } = "";
    public string Gpu { get; set; } = "No detectado";
    public string GpuDetail { get; set; } = "";
    public string Ram { get; set; } = "No detectado";
    public string RamDetail { get; set; } = "";
    public string Storage { get; set; } = "No detectado";
    public string StorageDetail { get; set; } = "";
    public string Board { get; set; } = "No detectado";
    public string Network { get; set; } = "No detectado";
    public string Audio { get; set; } = "No detectado";
    public string Bluetooth { get; set; } = "No detectado";
}
