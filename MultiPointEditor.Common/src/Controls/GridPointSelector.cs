/*
 * Combo box offering grid point counts, with each item's Tag holding its count as an int. The
 * count can be read or set directly or converted through LAYERS. An unlisted count or a missing
 * selection raises an exception.
 */
using OBNELIN.Marker.Corrections;
using OBNELIN.SPICE3;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace MultiPointEditor.Common.Controls
{
    public class GridPointSelector : ComboBox
    {
        private readonly List<ComboBoxItem> _children;

        public int PointCount
        {
            get => GetPointCount();
            set => SelectItem(value);
        }

        public GridPointSelector()
        {
            _children = new List<ComboBoxItem>();

            for (int i = -1; i < 9; i++)
            {
                // i = -1 gives 1; every other i gives 2^i + 1, so the items are 2, 3, 5, 9 and so
                // on up to 257 at i = 8, which starts selected.
                var points = (i == -1) ? 1 : (int)Math.Pow(2, i) + 1;
                var item = new ComboBoxItem
                {
                    Content = points.ToString(),
                    Tag = points,
                    IsSelected = i == 8,
                };

                this.Items.Add(item);
                _children.Add(item);
            }
        }

        public void SelectItem(int points)
        {
            // Only listed counts are accepted; for example, 4 throws ArgumentException.
            ComboBoxItem item = _children.FirstOrDefault(x => (int)x.Tag == points)
                ?? throw new ArgumentException("Invalid number of points");

            item.IsSelected = true;
        }

        public void SelectItem(LAYERS layers)
        {
            this.SelectItem(layers.ToLayerCount());
        }

        public int GetPointCount()
        {
            ComboBoxItem item = _children.FirstOrDefault(x => x.IsSelected);

            // Returns the Tag of the first selected item and throws when none is selected.
            return item is not null ? (int)item.Tag : throw new Exception("No item selected");
        }

        public LAYERS GetLayers() => GetPointCount().ToLayer();
    }
}
