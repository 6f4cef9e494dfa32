namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// One task of a session (.kdd file) and of the generated package.
    /// </summary>
    public class DriverTask
    {
        public DriverAction Type { get; set; }

        public Driver Driver { get; set; }

        public Printer Printer { get; set; }

        public DriverTaskSettings Settings { get; set; }

        public string FilterType { get; set; }

        public string FilterValue { get; set; }

        /// <summary>
        /// Title of tasks that have no single printer, e.g. "Model BACKUP_MULTIPLE".
        /// </summary>
        public string FilterTypePlusType => $"{FilterType} {Type}";
    }
}
