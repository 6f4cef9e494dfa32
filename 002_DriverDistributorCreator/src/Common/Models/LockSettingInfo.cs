namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// WithPassword starts false and LockSettingPassword null; neither checks the other.
    /// </summary>
    public class LockSettingInfo
    {
        public bool WithPassword { get; set; }

        public string LockSettingPassword { get; set; }
    }
}
