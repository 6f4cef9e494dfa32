using System.IO;
using KmToolsWrapper;
using Xunit;

namespace KmToolsWrapper.Tests
{
    public class KmToolsTests
    {
        [Fact]
        public void ConstructorRefusesAToolThatDoesNotExist()
        {
            var missing = Path.Combine(Path.GetTempPath(), "no-such-tool-" + System.Guid.NewGuid() + ".exe");

            Assert.Throws<FileNotFoundException>(() => new KmTools(missing));
        }
    }
}
