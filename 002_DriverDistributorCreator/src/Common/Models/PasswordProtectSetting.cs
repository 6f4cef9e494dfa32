namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// The flag starts false and the password null; neither checks the other.
    /// </summary>
    public class PasswordProtectSetting
    {
        public bool IsAdminSettingsPasswordProtected { get; set; }

        public string ProtectAdminSettingsPassword { get; set; }
    }
}
