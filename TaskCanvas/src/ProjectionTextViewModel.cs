using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;

namespace TaskCanvas
{
    /// <summary>
    /// The view model of a fragment view: the data model and data buffer are the document's, while
    /// editing and display go through the projection buffer, which holds only the fragment's span.
    /// </summary>
    internal class ProjectionTextViewModel : ITextViewModel
    {
        private readonly IProjectionBuffer projBuffer;

        public ProjectionTextViewModel(ITextDataModel dataModel, IProjectionBuffer projBuffer)
        {
            DataModel = dataModel;
            this.projBuffer = projBuffer;
        }

        public ITextDataModel DataModel { get; }
        public ITextBuffer DataBuffer => DataModel.DataBuffer;
        public ITextBuffer EditBuffer => projBuffer;
        public ITextBuffer VisualBuffer => projBuffer;
        public PropertyCollection Properties { get; } = new PropertyCollection();

        // The edit buffer is the visual buffer, so a point of the projection buffer maps to itself.
        public SnapshotPoint GetNearestPointInVisualBuffer(SnapshotPoint editBufferPoint) => editBufferPoint;

        public SnapshotPoint GetNearestPointInVisualSnapshot(SnapshotPoint editBufferPoint, ITextSnapshot targetVisualSnapshot, PointTrackingMode trackingMode)
        {
            return editBufferPoint.TranslateTo(targetVisualSnapshot, trackingMode);
        }

        public bool IsPointInVisualBuffer(SnapshotPoint editBufferPoint, PositionAffinity affinity)
        {
            return editBufferPoint.Snapshot.TextBuffer == projBuffer;
        }

        public void Dispose()
        {
        }
    }
}
