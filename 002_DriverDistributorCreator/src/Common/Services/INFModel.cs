namespace DriverDistributor.Common.Services
{
    /// <summary>
    /// A model line of an INF models section: the model name and its install section.
    /// </summary>
    public class INFModel
    {
        public string Name { get; set; }

        public string InstallSection { get; set; }
    }
}
