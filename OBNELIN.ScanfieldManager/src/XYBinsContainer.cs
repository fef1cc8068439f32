using System;
using System.Collections.Generic;
using System.Linq;
using GlmSharp;

namespace OBNELIN.ScanfieldManager
{
    // A utility class that stores any type of element in bins sorted by x and y position.
    public class XYBinsContainer<TElement>
    {
        public dvec2 Offset { get; private set; }
        public dvec2 Pitch  { get; private set; }

        /// <summary>
        /// Positions are divided by Pitch when binning, so both components must be positive;
        /// otherwise construction throws.
        /// </summary>
        public XYBinsContainer(dvec2 offset, dvec2 pitch)
        {
            if (pitch.x <= 0 || pitch.y <= 0)
            {
                throw new InvalidOperationException("The pitch provided is not valid.");
            }

            Offset = offset;
            Pitch  = pitch;
        }

        // Calculates the closest grid position based on the pitch and offset.
        // Also returns the grid position which is the offset from the grid point defined by pitch and offset.
        private (ivec2 bin, dvec2 deviation) ComputeClosestGridposition(dvec2 position)
        {
            // Bin index = round((position - Offset) / Pitch). Example: Offset (10, 0), Pitch (2,
            // 2) and position (13.2, 0.9) give bin (2, 0), whose grid point is (14, 0).
            var bins = (ivec2)(dvec2.Round((position - Offset) / Pitch));
            return (bins, position - (dvec2)bins);
        }

        // Mapping from a grid position to a discrete position.
        private dvec2 ComputePosition(ivec2 gridposition) => Offset + ((dvec2)(gridposition)) * Pitch;

        // Is the data structure that stores the elements.
        Dictionary<ivec2, HashSet<TElement>> _bins = new Dictionary<ivec2, HashSet<TElement>>();

        // Add an element to a bin.
        public void Add(dvec2 position, TElement element)
        {
            (ivec2 closestGridposition, _) = ComputeClosestGridposition(position);

            // Every stored bin holds at least one element: bins are created only when adding, and
            // emptied ones are removed. A HashSet keeps an element once per bin, but the same
            // element may sit in several bins.
            if (_bins.TryGetValue(closestGridposition, out HashSet<TElement> bin))
            {
                bin.Add(element);
            }
            else
            {
                _bins[closestGridposition] = new HashSet<TElement> { element };
            }
        }

        // Add a list of elements to separate bins based on the position of each element.
        public void AddRange(IEnumerable<(dvec2 position, TElement element)> items)
        {
            foreach ((dvec2 position, TElement element) in items)
            {
                Add(position, element);
            }
        }

        // Add a list of elements to the bin nearest to the position.
        public void AddRangeAtPosition(dvec2 position, IEnumerable<TElement> elements)
        {
            foreach (TElement e in elements)
            {
                Add(position, e);
            }
        }

        // Get the bin nearest to the position.
        public IEnumerable<TElement> GetBin(dvec2 position)
        {
            (ivec2 closestGridposition, _) = ComputeClosestGridposition(position);
            if (_bins.TryGetValue(closestGridposition, out HashSet<TElement> bin))
            {
                // Returns the stored set, not a copy, so later Adds to this bin show up here and
                // break an enumeration in progress.
                return bin;
            }

            return Enumerable.Empty<TElement>();
        }

        // Get all bins as (position, list of elements stored in the bin) pairs.
        public IEnumerable<(dvec2 binPosition, IEnumerable<TElement> bin)> GetBins() =>
            _bins.Select(kvPair => (binPosition: ComputePosition(kvPair.Key), bin: (IEnumerable<TElement>)kvPair.Value));

        // Get all bins nearest to position and the eight neighboring ones as (position, list of elements stored in the bin) pairs.
        public IEnumerable<(dvec2 binPosition, IEnumerable<TElement> bin)> GetNeighborBins(dvec2 position)
        {
            (ivec2 closestGridposition, dvec2 deviation) = ComputeClosestGridposition(position);

            var intDeviations = new ivec2[]
            {
                new ivec2(-1, -1),     // The closest grid position and its eight neighbors.
                new ivec2( 0, -1),
                new ivec2( 1, -1),
                new ivec2(-1,  0),
                new ivec2( 0,  0),
                new ivec2( 1,  0),
                new ivec2(-1,  1),
                new ivec2( 0,  1),
                new ivec2( 1,  1)
            };
            // Up to nine bins, the 3x3 block around the closest bin; indices absent from the
            // dictionary are skipped. Results are produced lazily during enumeration.
            List<ivec2> neighbours = intDeviations.Select(n => closestGridposition + n).ToList();

            // Return only valid non-empty bins.
            foreach (var neighbour in neighbours)
            {
                if (_bins.TryGetValue(neighbour, out HashSet<TElement> bin))
                {
                    yield return (ComputePosition(neighbour), bin);
                }
            }
        }

        // Selects elements from bins and tests if they remain.
        public void FilterElements(Func<TElement, bool> selector)
        {
            // Keys are collected and removed after the loop, because removing from a dictionary
            // while enumerating it throws. The selector returns true to keep an element.
            var emptyBins = new List<ivec2>();
            foreach(var kvPair in _bins)
            {
                var bin = kvPair.Value;
                bin.RemoveWhere(element => !selector(element));
                if (bin.Count == 0)
                {
                    emptyBins.Add(kvPair.Key);
                }
            }

            foreach(var emptyKey in emptyBins)
            {
                _bins.Remove(emptyKey);
            }
        }

        // Selects bins based on their position and/or empties them.
        public void FilterBins(Func<dvec2, IEnumerable<TElement>, bool> selector)
        {
            // True from the selector keeps the whole bin; removals again wait until enumeration
            // ends.
            var lostBins = new List<ivec2>();
            foreach (var kvPair in _bins)
            {
                if (!selector(ComputePosition(kvPair.Key), kvPair.Value))
                {
                    lostBins.Add(kvPair.Key);
                }
            }
            
            foreach(var lostKey in lostBins)
            {
                _bins.Remove(lostKey);
            }
        }
    }
}
