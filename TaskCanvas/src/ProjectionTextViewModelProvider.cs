/*
 * Supplies, through MEF, the text view model for editor views with the
 * FenreRixTaskCanvasProjectionRole role, so that such a view shows one fragment of a file rather
 * than the whole buffer. The projection buffer holds a single tracking span. Its range comes from
 * ProjectionMediator: the current selection span when one is set, otherwise the current code
 * block's lines relocated by TextSnapshotUtils.
 */
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Utilities;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel.Composition;
using System.Windows.Controls;

namespace TaskCanvas
{
    [Export(typeof(ITextViewModelProvider))]
    [ContentType("text")]
    [TextViewRole("FenreRixTaskCanvasProjectionRole")]
    internal class ProjectionTextViewModelProvider : ITextViewModelProvider
    {
        public ITextViewModel CreateTextViewModel(ITextDataModel dataModel, ITextViewRoleSet roles)
        {
            IProjectionBuffer projBuffer = CreateProjectionBuffer(dataModel);
            return new ProjectionTextViewModel(dataModel, projBuffer);
        }

        public IProjectionBuffer CreateProjectionBuffer(ITextDataModel dataModel)
        {
            ITextSnapshot ts = dataModel.DataBuffer.CurrentSnapshot;
            SelectionSpan ls = GetSelection(ts);
            // Edge-inclusive tracking lets text typed right at either end of the span join the
            // fragment instead of falling outside it.
            ITrackingSpan span = ts.CreateTrackingSpan(ls.start, ls.end - ls.start, SpanTrackingMode.EdgeInclusive);
            return ProjectionBufferFactory.CreateProjectionBuffer(null, new List<object> { span }, ProjectionBufferOptions.PermissiveEdgeInclusiveSourceSpans);
        }

        private SelectionSpan GetSelection(ITextSnapshot textSnapshot)
        {
            SelectionSpan span = ProjectionMediator.GetCurrentSelectionSpan();
            if (span == null)
            {
                ICodeBlock r = ProjectionMediator.GetCurrentCodeBlock();
                span = TextSnapshotUtils.GetAdjustedLinesSpan(textSnapshot, r);
            }
            return span;
        }

        [Import]
        public IProjectionBufferFactoryService ProjectionBufferFactory { get; set; }
    }
}
