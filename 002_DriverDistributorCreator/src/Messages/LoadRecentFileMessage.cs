/*
 * Message carrying the path of a recent file to load; the constructor stores the path as given,
 * without checking it.
 */
using DriverDistributor.Creator.Models;

namespace DriverDistributor.Creator.Messages
{
    public class LoadRecentFileMessage
    {
        private string _fileLocation;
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

        public LoadRecentFileMessage(string fileLocation)
        {
            FileLocation = fileLocation;
        }
    }
}
