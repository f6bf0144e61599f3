/*
 * Bundles a snapshot header, here the aliased GaltaVan.Profiler.SnapshotHeader, with its file path
 * and a flag, all fixed at construction; IsValid returns the isProjectSession argument as given.
 */
using SnapshotInfo = GaltaVan.Profiler.SnapshotHeader;

namespace Metadata
{
    public class SnapshotFileInfo
    {
        SnapshotInfo m_sessionFile;
        string m_sessionFilePath;
        bool m_isProjectSession;

        public SnapshotFileInfo(SnapshotInfo sessionFile, string sessionFilePath, bool isProjectSession)
        {
            m_sessionFile = sessionFile;
            m_sessionFilePath = sessionFilePath;
            m_isProjectSession = isProjectSession;
        }

        public SnapshotInfo Header
        {
            get { return m_sessionFile; }
        }

        public string FilePath
        {
            get { return m_sessionFilePath; }
        }

        public bool IsValid
        {
            get { return m_isProjectSession; }
        }
    }
}
