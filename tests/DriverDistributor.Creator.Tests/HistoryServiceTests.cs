using System;
using System.IO;
using System.Linq;
using DriverDistributor.Creator.Services;
using Xunit;

namespace DriverDistributor.Creator.Tests
{
    public class HistoryServiceTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ddc-history-" + Guid.NewGuid());
        private readonly HistoryService _service;

        public HistoryServiceTests()
        {
            Directory.CreateDirectory(_folder);
            var sessions = Path.Combine(_folder, "sessions.xml");
            // An empty session root, so the service starts with no recent files.
            File.WriteAllText(sessions, "<?xml version=\"1.0\"?>\n<session>\n</session>\n");
            _service = new HistoryService { SessionsFile = sessions };
        }

        public void Dispose() => Directory.Delete(_folder, true);

        private string Kdd(string name)
        {
            var path = Path.Combine(_folder, name);
            File.WriteAllText(path, "[]");
            return path;
        }

        [Fact]
        public void SavedFileIsListedOnceAndCanBeDeleted()
        {
            // "&" must survive being stored in the XML sessions file and read back.
            var path = Kdd("a&b.kdd");
            _service.Save(path);
            // A second save of the same path must not add a second entry.
            _service.Save(path);

            var recent = _service.Retrieve().Single();
            Assert.Equal(path, recent.FileLocation);
            Assert.Equal("a&b.kdd", recent.Filename);

            _service.Delete(path);
            Assert.Empty(_service.Retrieve());
        }

        [Fact]
        public void KeepsAtMostTenFiles()
        {
            // 12 saves against a limit of 10. The newest, s11, must be kept.
            for (int i = 0; i < 12; i++)
            {
                _service.Save(Kdd($"s{i}.kdd"));
            }

            var recent = _service.Retrieve();
            Assert.Equal(10, recent.Count);
            Assert.Contains(recent, r => r.Filename == "s11.kdd");
        }
    }
}
