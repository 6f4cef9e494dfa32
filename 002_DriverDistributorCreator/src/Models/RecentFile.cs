/*
 * Bindable entry for one recently used file, holding its name, its path and an access time.
 */
using System.IO;
using GalaSoft.MvvmLight;

namespace DriverDistributor.Creator.Models
{
    public class RecentFile : ViewModelBase
    {
        private string _filename;
        private string _fileLocation;

        public const string LastAccessTimePropertyName = "LastAccessTime";
        private string _lastAccessTime = "";

        public string Filename
        {
            get
            {
                return _filename;
            }
            set
            {
                _filename = value;
            }
        }

        public string FileLocation
        {
            get
            {
                return _fileLocation;
            }
            set
            {
                _fileLocation = value;
            }
        }

        /// <summary>
        /// Reads the file system on each get: if the file exists, its current last access time is
        /// returned as text, otherwise the stored value, which starts empty; HistoryService sorts
        /// entries with an empty value by name.
        /// </summary>
        public string LastAccessTime
        {
            get
            {
                if (File.Exists(FileLocation))
                {
                    return File.GetLastAccessTime(FileLocation).ToString();
                }

                return _lastAccessTime;
            }
            set
            {
                // Set raises PropertyChanged only when the new value differs.
                Set(LastAccessTimePropertyName, ref _lastAccessTime, value);
            }
        }

        public RecentFile() { }
    }
}
