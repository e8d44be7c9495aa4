/*
 * Holds one vendor name and its official URL, both starting empty.
 */
namespace PostFor
{
    public sealed class DriverSourceItem
    {
        public string Vendor { get; set; } = "";
        public string OfficialUrl { get; set; } = "";
    }
}
