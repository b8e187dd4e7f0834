/*
 * Helpers that keep a code fragment tied to its source text as the file changes, and that place
 * the caret and scroll in a fragment's editor. Block and caret positions are stored as source line
 * numbers plus a hash of each line's text. AdjustLine later searches for a line with the same
 * hash, so a stored number follows inserted or deleted lines. Projection views with exactly one
 * source snapshot are mapped to and from that source.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Projection;
using System;
using System.Linq;

namespace TaskCanvas
{
    class TextSnapshotUtils
    {
        /// <summary>
        /// The span runs from the first line's start to the last line's end, which excludes the
        /// last line's line break.
        /// </summary>
        public static SelectionSpan GetLinesSpan(ITextSnapshotLine first, ITextSnapshotLine last)
        {
            return new SelectionSpan(first.Start.Position, last.End.Position);
        }

        /// <summary>
        /// Relocates the first line by its hash, shifts the last line by the same distance, then
        /// relocates it by its own hash. Example: first 10 and last 20, with the first line now
        /// found at 13, so d is 3 and last starts at 23. If the last hash is then found at 8, that
        /// is before 13, so last falls back to 23, or to the snapshot's last line if 23 is past it.
        /// </summary>
        public static SelectionSpan GetAdjustedLinesSpan(ITextSnapshot ts, ICodeBlock b)
        {
            int first = b.first;
            int d = 0;
            if (b.firstHash != null)
            {
                int l = AdjustLine(ts, b.first, b.firstHash);
                d = l - b.first;
                first = l;
            }
            int last = b.last + d;
            if (b.lastHash != null)
            {
                last = AdjustLine(ts, last, b.lastHash);
                if (last < first) last = Math.Min(b.last + d, ts.LineCount - 1);
            }
            return GetLinesSpan(ts.GetLineFromLineNumber(first), ts.GetLineFromLineNumber(last));
        }

        /// <summary>
        /// With several sources there is no single file to map to, so the view's own snapshot is
        /// used.
        /// </summary>
        public static ITextSnapshot GetSourceSnapshot(IWpfTextView tv)
        {
            IProjectionSnapshot ps = tv.TextSnapshot as IProjectionSnapshot;
            if (ps != null && ps.SourceSnapshots.Count == 1)
            {
                return ps.SourceSnapshots[0];
            }
            return tv.TextSnapshot;
        }

        public static SnapshotPoint GetSourcePoint(IWpfTextView tv, SnapshotPoint p)
        {
            IProjectionSnapshot ps = tv.TextSnapshot as IProjectionSnapshot;
            if (ps != null && ps.SourceSnapshots.Count == 1)
            {
                return ps.MapToSourceSnapshot(p);
            }
            return p;
        }

        /// <summary>
        /// Moves the caret first, then scrolls right past the indentation that all lines share, and
        /// only then brings the caret into view, so the final scroll accounts for the new caret
        /// spot.
        /// </summary>
        public static void SetCaretAndViewport(ProjectionEditor editor, DocumentPosition position, bool ensureCaretVisible = true)
        {
            SetCaretPosition(editor, position);
            IWpfTextView view = editor.GetWpfTextView();
            double leftEmptySpace = LeftEmptySpace(view);
            if (leftEmptySpace > 0 && view.ViewportLeft < leftEmptySpace)
                view.ViewportLeft = leftEmptySpace;
            if (ensureCaretVisible)
                view.Caret.EnsureVisible();
        }

        /// <summary>
        /// Records where the view's fragment now sits in the source, so GetAdjustedLinesSpan can
        /// find it again later.
        /// </summary>
        public static void UpdateBlockPosition(IWpfTextView projectionView, ICodeBlock b)
        {
            IProjectionSnapshot sp = projectionView.TextSnapshot as IProjectionSnapshot;
            if (sp != null && sp.SourceSnapshots.Count == 1)
            {
                ITextSnapshot original = sp.SourceSnapshots[0];
                ITextSnapshotLine first = null, last = null;
                foreach (ITextSnapshotLine l in sp.Lines)
                {
                    if (first == null) first = l;
                    last = l;
                }
                if (first != null && last != null)
                {
                    SnapshotPoint m = sp.MapToSourceSnapshot(first.Start.Position);
                    SnapshotPoint n = sp.MapToSourceSnapshot(last.End.Position);
                    b.first = m.GetContainingLine().LineNumber;
                    b.last = n.GetContainingLine().LineNumber;
                    // The hashes are of the projected first and last line texts, which AdjustLine
                    // later compares with source lines.
                    b.firstHash = StringHash.Hash(first.GetText());
                    b.lastHash = StringHash.Hash(last.GetText());
                }
            }
            UpdateCaretPosition(projectionView, b);
        }

        /// <summary>
        /// Snapshots of zero or one line always give 0. Otherwise the stored line is kept if its
        /// hash still matches. Failing that, every later line is scanned before any earlier one, so
        /// a match further down wins over a nearer one above. With no match at all, the line is
        /// clamped to the last line.
        /// </summary>
        public static int AdjustLine(ITextSnapshot ts, int line, string hash)
        {
            if (ts.LineCount == 0 || ts.LineCount == 1) return 0;
            if (line < ts.LineCount && StringHash.Hash(ts.GetLineFromLineNumber(line).GetText()) == hash) return line;
            for (int i = line + 1; i < ts.LineCount; ++i)
            {
                if (LineHash(ts, i) == hash)
                    return i;
            }
            for (int i = Math.Min(line - 1, ts.LineCount - 1); i >= 0; --i)
            {
                if (LineHash(ts, i) == hash)
                    return i;
            }
            if (line >= ts.LineCount) return ts.LineCount - 1;
            return line;
        }

        /// <summary>
        /// Expects the view to show a projection snapshot; returns -1 when the source line's start
        /// is not part of the projection.
        /// </summary>
        public static int MapLineFromSource(ITextSnapshot sourceSnapshot, IWpfTextView projection, int sourceLine)
        {
            IProjectionSnapshot projSnapshot = projection.TextSnapshot as IProjectionSnapshot;
            SnapshotPoint? p = projSnapshot.MapFromSourceSnapshot(sourceSnapshot.GetLineFromLineNumber(sourceLine).Start, PositionAffinity.Successor);
            if (!p.HasValue)
                return -1;
            return p.Value.GetContainingLine().LineNumber;
        }

        /// <summary>
        /// Stores the caret as source line, column from the line start, and line hash, the form
        /// SetCaretPosition reads back.
        /// </summary>
        public static void UpdateCaretPosition(IWpfTextView view, ICodeBlock b)
        {
            SnapshotPoint pos = GetSourcePoint(view, view.Caret.Position.BufferPosition);
            b.position = new DocumentPosition();
            b.position.line = (uint)pos.GetContainingLine().LineNumber;
            b.position.column = (uint)(pos.Position - pos.GetContainingLine().Start.Position);
            b.position.lineHash = StringHash.Hash(pos.GetContainingLine().GetText());
        }

        /// <summary>
        /// Uses the view's single LineHeight; for example, 12 lines at 16 pixels give 192.
        /// </summary>
        public static double GetContentHeight(ProjectionEditor editor)
        {
            IWpfTextView view = editor.GetWpfTextView();
            return view.TextSnapshot.LineCount * view.LineHeight;
        }

        private static void SetCaretPosition(ProjectionEditor editor, DocumentPosition sourcePosition)
        {
            IWpfTextView view = editor.GetWpfTextView();
            // Without a stored position, the caret goes to the first non-blank character of the
            // view's first line, if there is one.
            if (sourcePosition == null)
            {
                if (view.TextSnapshot.LineCount > 0)
                {
                    SnapshotPoint? p = FindFirstNonSpace(view.TextSnapshot.GetLineFromLineNumber(0));
                    if (p != null)
                    {
                        view.Caret.MoveTo(p.Value);
                    }
                }
                return;
            }
            ITextSnapshot sourceSnapshot = GetSourceSnapshot(view);
            int l = AdjustLine(sourceSnapshot, (int)sourcePosition.line, sourcePosition.lineHash);
            int line = view.TextSnapshot is IProjectionSnapshot ? MapLineFromSource(sourceSnapshot, view, l) : l;
            if (line >= 0 && line < view.TextSnapshot.LineCount)
            {
                ITextSnapshotLine textLine = view.TextSnapshot.GetLineFromLineNumber(line);
                SnapshotPoint pos = textLine.Start;
                // A column at or past the line length is ignored, and the caret stays at the line
                // start. The caret is then pushed right to the first non-blank character when that
                // lies later: column 2 on a line indented by 8 ends at 8.
                if (sourcePosition.column < (uint)textLine.Length)
                {
                    pos = pos.Add((int)sourcePosition.column);
                }
                SnapshotPoint? p = FindFirstNonSpace(textLine);
                if (p != null)
                {
                    if (p.Value.CompareTo(pos) > 0)
                        pos = p.Value;
                }
                view.Caret.MoveTo(pos);
            }
        }

        /// <summary>
        /// Returns the smallest pixel left edge of the first non-blank character over all lines.
        /// Blank lines are skipped, and a view with no text gives 0.
        /// </summary>
        private static double LeftEmptySpace(IWpfTextView view)
        {
            double spaceWidth = Double.PositiveInfinity;
            foreach (ITextSnapshotLine l in view.TextSnapshot.Lines)
            {
                SnapshotPoint? p = FindFirstNonSpace(l);
                if (p != null)
                {
                    spaceWidth = Math.Min(spaceWidth, view.GetTextViewLineContainingBufferPosition(p.Value).GetCharacterBounds(p.Value).Left);
                }
            }
            if (Double.IsPositiveInfinity(spaceWidth)) spaceWidth = 0;
            return spaceWidth;
        }

        /// <summary>
        /// Only spaces and tabs count as blank; returns null for an empty or all-blank line.
        /// </summary>
        private static SnapshotPoint? FindFirstNonSpace(ITextSnapshotLine line)
        {
            if (line.Length == 0) return null;
            SnapshotPoint pos = line.Start;
            for (int i = 0; i < line.Length; ++i)
            {
                if (pos.GetChar() != ' ' && pos.GetChar() != '\t')
                {
                    return pos;
                }
                pos = pos.Add(1);
            }
            return null;
        }

        private static string LineHash(ITextSnapshot ts, int line)
        {
            return StringHash.Hash(ts.GetLineFromLineNumber(line).GetText());
        }
    }
}
