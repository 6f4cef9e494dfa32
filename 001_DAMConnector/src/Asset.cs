using System.Collections.Generic;

namespace DAMConnector
{
    /// <summary>
    /// A node of the repository tree: a folder with its children, or an asset with its metadata.
    /// </summary>
    public class Asset
    {
        public string Name { get; set; }

        public string Parent { get; set; }

        public List<Asset> Children { get; set; } = new List<Asset>();

        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }
}
