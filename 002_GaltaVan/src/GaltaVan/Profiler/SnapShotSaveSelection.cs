/*
 * Carries the choices for saving one snapshot: its header, a name, a comment and whether instance
 * data is written, with one constructor reusing the header's comment.
 */
namespace GaltaVan.Profiler
{
    public class SnapShotSaveSelection
    {
        public SnapShotSaveSelection(SnapshotHeader header, string name, string comment, bool saveInstanceData)
        {
            // This constructor stores the header as given, with no null check.
            SnapshotHeader = header;
            this.Name = name;
            this.Comment = comment;
            this.SaveInstanceData = saveInstanceData;
        }

        /// <summary>
        /// Keeps the snapshot's own comment; a null header throws here.
        /// </summary>
        public SnapShotSaveSelection(SnapshotHeader header, string name, bool saveInstanceData)
            : this(header, name, header.Comment, saveInstanceData)
        {
        }

        public string Name { get; }
        public string Comment { get; }
        /// <summary>
        /// These private setters are only assigned in the constructor, so values stay fixed
        /// afterward.
        /// </summary>
        public bool SaveInstanceData { get; private set; }
        public SnapshotHeader SnapshotHeader { get; private set; }
    }
}
