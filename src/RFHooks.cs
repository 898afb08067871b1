/*
 * Locates repository files on disk. A single shared factory holds the root folder and builds a
 * RepositoryManager for either a PAC type's subfolder or the shared Common subfolder. The manager
 * then resolves the DB folder and filters the manifest under it.
 */
using BL.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BL.RFHooks
{
    public class RFHandlerFactory
    {
        private static RFHandlerFactory _self = new RFHandlerFactory();

        private RFHandlerFactory()
        {
            RepositoryFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Repository");
        }

        public string RepositoryFolder { get; set; }

        public static RFHandlerFactory Instance()
        {
            return _self;
        }

        public RepositoryManager GetRepositoryManager(PACType pacType)
        {
            // The path is built on each call, so changing RepositoryFolder affects only managers
            // made afterwards. For example, Portable gives root/Portable.
            return new RepositoryManager(Path.Combine(RepositoryFolder, pacType.ToString()));
        }

        public RepositoryManager GetCommonRepositoryManager()
        {
            return new RepositoryManager(Path.Combine(RepositoryFolder, "Common"));
        }
    }

    public class RepositoryManager
    {
        private string _folder;

        public RepositoryManager(string folder)
        {
            _folder = folder;
        }

        public string RetrieveDBFileFolder()
        {
            return Path.Combine(_folder, "DB");
        }

        public List<string> GetManifest(string metaDataType)
        {
            var manifestPath = Path.Combine(_folder, "Manifest.txt");
            if (!File.Exists(manifestPath))
            {
                return new List<string>();
            }
            // Keeps lines that start with the type and a dot: for "set", "set.Zones.xml" matches
            // but "settings.x" does not.
            return File.ReadAllLines(manifestPath).Where(t => t.StartsWith(metaDataType + ".")).ToList();
        }
    }
}
