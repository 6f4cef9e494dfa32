namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// The settings of a task that the configuration screens edit.
    /// </summary>
    public class DriverTaskSettings
    {
        /// <summary>
        /// PortInfoIntegration and PrinterAddress start null; the other settings objects are
        /// created up front so screens can bind into them.
        /// </summary>
        public PortInfo PortInfoIntegration { get; set; }

        public string PrinterAddress { get; set; }

        public LockSettingInfo LockSettingInfo { get; set; } = new LockSettingInfo();

        public PasswordProtectSetting PasswordProtectSetting { get; set; } = new PasswordProtectSetting();

        public KNMIntegration KNMIntegration { get; set; } = new KNMIntegration();

        public JobStorageInfo JobStorageInfo { get; set; } = new JobStorageInfo();

        public UserLoginData UserLoginData { get; set; } = new UserLoginData();
    }
}
