namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// A printer port of this PC.
    /// </summary>
    public class PortInfo
    {
        public string PortName { get; set; }

        public string Description { get; set; }
    }
}
