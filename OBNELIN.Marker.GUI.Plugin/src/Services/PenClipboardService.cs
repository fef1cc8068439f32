/*
 * Keeps pens in an in-memory clipboard. Copy replaces the stored items with new MarkerPen copies
 * of the given pens. Paste returns a further set of new copies, so stored pens are not handed out
 * directly. Each item keeps its source pen set and pen number.
 */
using OBNELIN.Marker.Common;

using System.Collections.Generic;

namespace OBNELIN.Marker.GUI.Plugin.Services {
    public class PenClipboardService {
        private readonly List<PenClipboardItem> _pens;
        public IReadOnlyList<PenClipboardItem> PenClipboardItems => _pens;

        public bool CanPaste => _pens.Count > 0;
        /// <summary>
        /// Pasting as default is offered only when exactly one pen was copied.
        /// </summary>
        public bool CanPasteAsDefault => _pens.Count == 1;

        public PenClipboardService() {
            _pens = new List<PenClipboardItem>();
        }

        public void Copy(IList<PenClipboardItem> pens) {
            // Clearing first makes a copy replace the previous contents; an empty input leaves the
            // clipboard empty and CanPaste false.
            _pens.Clear();
            foreach (var penClipboardItem in pens) {
                var (pen, resolvedPen) = CreatePenCopies(penClipboardItem);
                _pens.Add(new PenClipboardItem {
                    SourcePenSet = penClipboardItem.SourcePenSet,
                    PenNumber = penClipboardItem.PenNumber,
                    Pen = pen,
                    ResolvedPen = resolvedPen
                });
            }
        }

        public IList<PenClipboardItem> Paste() {
            var newPens = new List<PenClipboardItem>();
            foreach (var penClipboardItem in _pens) {
                // Copying again on each paste makes repeated pastes return separate pen objects.
                var (pen, resolvedPen) = CreatePenCopies(penClipboardItem);
                newPens.Add(new PenClipboardItem {
                    SourcePenSet = penClipboardItem.SourcePenSet,
                    PenNumber = penClipboardItem.PenNumber,
                    Pen = pen,
                    ResolvedPen = resolvedPen
                });
            }
            return newPens;
        }

        private (MarkerPen pen, MarkerPen resolvedPen) CreatePenCopies(PenClipboardItem penClipboardItem) {
            var pen = new MarkerPen().CopyFrom(penClipboardItem.Pen);
            // MustHaveValue is assigned after CopyFrom so that the copy carries the source's flag.
            pen.MustHaveValue = penClipboardItem.Pen.MustHaveValue;
            var resolvedPen = new MarkerPen().CopyFrom(penClipboardItem.ResolvedPen);
            resolvedPen.MustHaveValue = penClipboardItem.ResolvedPen.MustHaveValue;
            return (pen, resolvedPen);
        }
    }
}
