namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// Password starts null; the class holds nothing else.
    /// </summary>
    public class KNMIntegration
    {
        public string Password { get; set; }
    }
}
