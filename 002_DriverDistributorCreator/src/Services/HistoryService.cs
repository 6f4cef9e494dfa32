/*
 * Keeps a list of recently used files in an XML sessions file. Retrieve loads and orders the list;
 * Save and Delete each call Retrieve, change the list and rewrite the whole file through
 * SaveIntoXML. SessionsFile is the shared state, which Retrieve fills on first use and Save and
 * Delete then write to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml;
using DriverDistributor.Creator.Models;
using System.Reflection;

namespace DriverDistributor.Creator.Services
{
    public class HistoryService : IHistoryService
    {
        public const string SessionsFilePropertyName = "SessionsFile";

        private string _sessionsFile;
        public string SessionsFile
        {
            get
            {
                return _sessionsFile;
            }
            set
            {
                _sessionsFile = value;
            }
        }

        public HistoryService()
        {

        }

        /// <summary>
        /// Builds Recent\sessions.xml under the assembly's directory, creating the folder and, if
        /// the file is missing, a file with an empty session element.
        /// </summary>
        private string CreateSessionsFile()
        {
            var currentPath = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            var pathToSessions = Path.Combine(Path.GetDirectoryName(Uri.UnescapeDataString(currentPath.Path)), "Recent", "sessions.xml");

            Directory.CreateDirectory(Path.GetDirectoryName(pathToSessions));

            if (!File.Exists(pathToSessions))
            {
                // Close releases the File.Create handle before SaveIntoXML writes to the same
                // path.
                File.Create(pathToSessions).Close();

                SaveIntoXML(null, pathToSessions);
            }

            return pathToSessions;
        }

        public List<RecentFile> Retrieve()
        {
            var recentFiles = new List<RecentFile>();

            // Both conditions must hold, so the default file is only created when no path is set;
            // a path that is already set is used as is.
            if (string.IsNullOrEmpty(SessionsFile) && !File.Exists(SessionsFile))
            {
                SessionsFile = CreateSessionsFile();
            }

            XmlDocument xmlDoc = new XmlDocument();
            try
            {
                xmlDoc.Load(SessionsFile);
            }
            catch
            {
                // Any load failure, such as a missing file or malformed XML, surfaces as
                // FileFormatException.
                throw new FileFormatException();
            }

            // Takes the first child to be the declaration that SaveIntoXML writes.
            xmlDoc.RemoveChild(xmlDoc.FirstChild); //remove declaration

            foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
            {
                recentFiles.Add(new RecentFile
                {
                    FileLocation = node.Attributes["location"].InnerText,
                    Filename = node.Attributes["filename"].InnerText
                });
            }

            //sort recent files by name - if it doesn't have LastAccessTime
            var sortedListByName = recentFiles.Where(c => string.IsNullOrEmpty(c.LastAccessTime)).OrderBy(c => c.Filename).ToList();

            //sort recent files by date
            recentFiles = recentFiles.Where(c => !string.IsNullOrEmpty(c.LastAccessTime)).OrderByDescending(c => DateTime.Parse(c.LastAccessTime)).ToList();

            //put files with no access time at the bottom - they were already sorted by name earlier
            recentFiles.AddRange(sortedListByName);

            // Existing files come first, newest access first, then missing ones by name; for
            // example, a accessed today, b yesterday, and missing z and c give a, b, c, z.
            return recentFiles;
        }

        public void Save(string location)
        {
            var recentFiles = Retrieve();

            if (!recentFiles.Exists(c => c.FileLocation == location))
            {
                // Caps the list at ten by dropping the last entry before the new path is appended.
                if (recentFiles.Count >= 10)
                {
                    recentFiles.Remove(recentFiles[recentFiles.Count() - 1]);
                }

                recentFiles.Add(new RecentFile { FileLocation = location, Filename = Path.GetFileName(location) });
            }

            //sort by date
            recentFiles = recentFiles.OrderByDescending(c => c.LastAccessTime).ToList();

            // SessionsFile was set by the Retrieve call above if it was empty.
            SaveIntoXML(recentFiles, SessionsFile);
        }

        public void Delete(string location)
        {
            var recentFiles = Retrieve();

            recentFiles.RemoveAll(c => c.FileLocation == location);

            SaveIntoXML(recentFiles, SessionsFile);
        }

        private void SaveIntoXML(List<RecentFile> recentFiles, string location)
        {
            // Builds the file as text lines; a null list writes an empty session element.
            List<string> output = new List<string> { "<?xml version=\"1.0\"?>", "<session>" };

            if (recentFiles != null)
            {
                foreach (var item in recentFiles)
                {
                    // Escape replaces XML special characters so paths stay valid attribute values.
                    output.Add("\t <task location=\"" + SecurityElement.Escape(item.FileLocation) + "\" filename=\"" + SecurityElement.Escape(item.Filename) + "\" />");
                }
            }

            output.Add("</session>");
            File.WriteAllLines(location, output);
        }
    }
}
