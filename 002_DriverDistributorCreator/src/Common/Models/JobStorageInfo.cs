namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// Both password strings start null and take any value.
    /// </summary>
    public class JobStorageInfo
    {
        public string SpecificPassword { get; set; }

        public string BoxSpecificPassword { get; set; }
    }
}
