namespace DriverDistributor.Common.Models
{
    /// <summary>
    /// The device a task is for: model name and image URL.
    /// </summary>
    public class Printer
    {
        public string Name { get; set; }

        public string Image { get; set; }
    }
}
