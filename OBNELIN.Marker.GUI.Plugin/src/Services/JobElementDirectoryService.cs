/*
 * Holds job element types with their metadata instances and read-only flags, and signals refreshes
 * through a callback.
 */
using OBNELIN.Marker.Common;

using System;
using System.Collections.Generic;

namespace OBNELIN.Marker.GUI.Plugin.Services {
    public class JobElementDirectoryService {
        public Action Callback;
        public IList<(Type type, IList<(Metadata metadata, bool readOnly)> instances)> JobElements { get; private set; } = new List<(Type type, IList<(Metadata metadata, bool readOnly)> instances)>();

        public void Refresh() {
            // Gives the property a new list reference holding the same entries before the callback
            // runs.
            JobElements = new List<(Type type, IList<(Metadata metadata, bool readOnly)> instances)>(JobElements);
            Callback?.Invoke();
        }
    }
}
