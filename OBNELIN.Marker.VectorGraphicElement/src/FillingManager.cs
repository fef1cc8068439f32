/*
 * Keeps an ordered list of filling profiles and turns shapes into filling layers, with one bucket
 * of layers per sequence. Profile edits go through AddFilling, RemoveFillingAt or
 * ClearAllFillings, and each of them raises FillingChanged. GenerateFillingElements collects the
 * paths and runs a filler built for each enabled profile, passing it a transform taken from the
 * model matrix. Each sequence the filler returns is wrapped in a new layer and appended to that
 * sequence's bucket, so callers read SequenceFillings or GetFlattenedPaths after generating. The
 * manager owns the generated layers and disposes them whenever it clears them; profiles are only
 * dropped, not disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using GlmSharp;

using Newtonsoft.Json;

using OBNELIN.Marker.Common;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using OBNELIN.Marker.VectorGraphicElement.Serialization;

namespace OBNELIN.Marker.VectorGraphicElement
{
  class FillingManager : IFillingManager, IDisposable
  {
    public event Action FillingChanged;

    /// <summary>
    /// Resolved once in the constructor; builds the filler that executes a given profile, and is
    /// called once per enabled profile on each generation.
    /// </summary>
    private Func<BaseFillingProfile, BaseFiller> _fillerFactory;
    private Func<VectorGraphicLayer> _layerFactory;

    /// <summary>
    /// The outer index is the sequence index; each inner list holds one layer per profile that
    /// produced that sequence, in profile order.
    /// </summary>
    private readonly List<IList<VectorGraphicLayer>> _sequenceFillings;
    private readonly List<BaseFillingProfile> _fillingProfiles;

    public IList<IList<VectorGraphicLayer>> SequenceFillings => _sequenceFillings;

    public IEnumerable<BaseFillingProfile> FillingProfiles => _fillingProfiles;

    private JsonConverter[] _jsonConverters;

    /// <summary>
    /// Creates an empty profile of a given runtime type, so that CloneProfile can give non-vector
    /// clones the source's concrete type.
    /// </summary>
    private Func<Type, BaseFillingProfile> _fillingProfileFactory;

    public FillingManager()
    {
      _sequenceFillings = new List<IList<VectorGraphicLayer>>();
      _fillingProfiles = new List<BaseFillingProfile>();
      InjectDependencies();
    }


    private void InjectDependencies()
    {
      _fillerFactory = InstanceResolver.Create<Func<BaseFillingProfile, BaseFiller>>();
      _layerFactory = InstanceResolver.Create<Func<VectorGraphicLayer>>();
      _jsonConverters = InstanceResolver.Create<JsonConverter[]>();
      _fillingProfileFactory = InstanceResolver.Create<Func<Type, BaseFillingProfile>>();
    }

    public void AddFilling(BaseFillingProfile fillingProfile)
    {
      // A profile already in the list is not added a second time, but FillingChanged still fires.
      if (!_fillingProfiles.Contains(fillingProfile))_fillingProfiles.Add(fillingProfile);
      OnFillingChanged();
    }

    /// <summary>
    /// Only the profile list changes; layers already generated for the profile stay in
    /// SequenceFillings until a later generation clears them.
    /// </summary>
    public void RemoveFillingAt(int fillingIndex)
    {
      _fillingProfiles.RemoveAt(fillingIndex);
      OnFillingChanged();
    }

    /// <summary>
    /// A profile not in the list gives index -1, which List.RemoveAt rejects with
    /// ArgumentOutOfRangeException.
    /// </summary>
    public void RemoveFilling(BaseFillingProfile fillingProfile) => RemoveFillingAt(_fillingProfiles.IndexOf(fillingProfile));

    /// <summary>
    /// Unlike ClearFillingElements, this also drops every profile, and the manager stays usable
    /// because Dispose only empties the lists.
    /// </summary>
    public void ClearAllFillings()
    {
      Dispose();
      OnFillingChanged();
    }

    /// <summary>
    /// Disposes and drops the generated layers but keeps the profiles, and raises no
    /// FillingChanged.
    /// </summary>
    public void ClearFillingElements()
    {
      foreach (var list in _sequenceFillings)
      {
        foreach (var element in list)
        {
          element.Dispose();
        }
      }

      _sequenceFillings.Clear();
    }

    public void GenerateFillingElements(IEnumerable<VectorGraphicLayer> layers, int sequenceCount, int defaultPenNumber, dmat4 modelMatrix, bool clearFillings = true)
    {
      // Only layers whose marker profile has ShouldMark set contribute paths; all other layers are
      // skipped entirely.
      var paths = layers.Where(x => x.VectorGraphicElementMarkerProfile.ShouldMark).SelectMany(x => x.Paths).ToList();
      GenerateFillingElements(paths, sequenceCount, defaultPenNumber, modelMatrix, clearFillings);
    }

    public void GenerateFillingElements(IEnumerable<VectorGraphicPath> paths, int sequenceCount, int defaultPenNumber, dmat4 modelMatrix, bool clearFillings = true)
    {
      // Forwards with a sequence offset of 0 and the remaining parameters at their defaults.
      GenerateFillingElements(paths, modelMatrix, sequenceCount, 0, clearFillings);
    }

    public void GenerateFillingElements(IEnumerable<VectorGraphicLayer> layers, dmat4 modelMatrix, int sequenceCount, int sequenceOffset, bool clearFillings = true)
    {
      var paths = layers.Where(x => x.VectorGraphicElementMarkerProfile.ShouldMark).SelectMany(x => x.Paths).ToList();
      GenerateFillingElements(paths, modelMatrix, sequenceCount, sequenceOffset, clearFillings);
    }

    public void GenerateFillingElements(IEnumerable<VectorGraphicPath> paths, dmat4 modelMatrix, int sequenceCount, int sequenceOffset, bool clearFillings = true, Cuboid referenceMask = null, bool transformBeforeFilling = false, bool shouldMultiThread = true)
    {
      // Disabled profiles are skipped. With clearFillings false, new layers are appended to the
      // existing sequence buckets instead of replacing them.
      var fillingProfiles = _fillingProfiles.Where(x => x.IsEnabled).ToList();
      if (clearFillings)
      {
        foreach (var element in _sequenceFillings.SelectMany(list => list))
        {
          element.Dispose();
        }
        _sequenceFillings.Clear();
      }
      
      foreach (BaseFillingProfile fillingProfile in fillingProfiles)
      {
        BaseFiller fillManager = _fillerFactory(fillingProfile);
        // Only iteration-based profiles use the requested count; for any other profile a
        // sequenceCount of 3 becomes 1.
        int sequenceCountAdjusted = fillingProfile.IsIterationBased ? sequenceCount : 1;

        Utils.GetScaleAbsRotation3D(modelMatrix, out dvec3 scale, out dvec3 rot);

        // With transformBeforeFilling, the filler gets the model matrix with its translation
        // removed and the Z rotation reported by GetScaleAbsRotation3D undone, so scale and the
        // remaining rotation apply before filling. Otherwise the filler gets only the absolute
        // scale.
        dmat4 actualTrafo = transformBeforeFilling
          ? dmat4.RotateZ(-rot.z) * new dmat4(modelMatrix) { Column3 = new dvec4(0d, 0d, 0d, 1d) }
          : dmat4.Scale(scale);

        IList<IList<VectorGraphicPath>> sequenceFilling = fillManager.Execute(paths.ToList(), fillingProfile, actualTrafo, sequenceCountAdjusted, sequenceOffset, referenceMask, shouldMultiThread);

        // Grows the outer list so that sequence indices up to sequenceCountAdjusted - 1 each have
        // a bucket, and leaves a longer list as is. The indexing below needs a bucket for every
        // sequence the filler returns.
        for (int i = _sequenceFillings.Count; i < sequenceCountAdjusted; i++)
          _sequenceFillings.Add(new List<VectorGraphicLayer>());

        if (sequenceFilling.Any())
        {
          for (int sequenceIndex = 0; sequenceIndex < sequenceFilling.Count; sequenceIndex++)
          {
            var fillingLayer = sequenceFilling[sequenceIndex];
            var fillingMarkerLayer = _layerFactory();
            // The label is the profile's runtime type name plus the sequence index; for index 2 it
            // ends in " - 2".
            fillingMarkerLayer.Label = $"Filling {fillingProfile.GetType().Name} - {sequenceIndex}";
            foreach (var pathIndex in fillingLayer)
            {
              // Inserting at the current count appends, so the paths keep the order in which the
              // filler returned them.
              fillingMarkerLayer.InsertPath(fillingMarkerLayer.Paths.Count, pathIndex);
            }

            // Sorting runs once per sequence layer, after all of that layer's paths have been
            // inserted.
            if (fillingProfile.DoSort)
            {
              var optimizer = new VectorGraphicOptimizer();
              optimizer.SortVectorsMinJump(fillingMarkerLayer, 1, 1);
            }

            _sequenceFillings[sequenceIndex].Add(fillingMarkerLayer);
          }
        }
      }
    }

    /// <summary>
    /// An index at or beyond the sequence count yields an empty list. Otherwise the paths of all
    /// profile layers in that sequence are concatenated in profile order.
    /// </summary>
    public IList<VectorGraphicPath> GetFlattenedPaths(int sequenceIndex)
    {
      var flattenedPaths = new List<VectorGraphicPath>();
      if (SequenceFillings.Count > sequenceIndex)
      {
        foreach (var fillingLayer in _sequenceFillings[sequenceIndex])
          flattenedPaths.AddRange(fillingLayer.Paths);
      }
      return flattenedPaths;
    }

    public BaseFillingProfile CloneProfile(BaseFillingProfile fillingProfile)
    {
      // The profile is round-tripped through JSON using the injected converters and the filling
      // contract resolver, with reference preservation turned off.
      var serializerSettings = new JsonSerializerSettings()
      {
        PreserveReferencesHandling = PreserveReferencesHandling.None,
        Converters = _jsonConverters,
        ContractResolver = new VectorGraphicFillingProfileContractResolver(),
      };
      var json = JsonConvert.SerializeObject(fillingProfile, Formatting.Indented, serializerSettings);

      // Vector profiles are deserialized into a new instance. FillingPaths is then copied as a new
      // list holding the same path objects, so adding or removing paths on the clone leaves the
      // source's list unchanged.
      if (fillingProfile is VectorGraphicFillingProfile)
      {
        JsonSerializer deserializer = JsonSerializer.Create(serializerSettings);

        var vectorProfile = fillingProfile as VectorGraphicFillingProfile;
        using (var stringReader = new System.IO.StringReader(json))
        using (JsonReader jsonReader = new JsonTextReader(stringReader))
        {
          var clone = deserializer.Deserialize<VectorGraphicFillingProfile>(jsonReader);

          if (vectorProfile.FillingPaths != null)
            clone.FillingPaths = vectorProfile.FillingPaths.ToList();
          return clone;
        }
      }
      else
      {
        // Other profiles are first created as the source's runtime type and then populated from
        // the JSON, so the clone keeps that concrete type.
        var clone = _fillingProfileFactory(fillingProfile.GetType());
        JsonSerializer deserializer = JsonSerializer.Create(serializerSettings);
        using (var stringReader = new System.IO.StringReader(json))
        using (JsonReader jsonReader = new JsonTextReader(stringReader))
        {
          deserializer.Populate(jsonReader, clone);
          return clone;
        }
      }
    }

    private void OnFillingChanged()
    {
      FillingChanged?.Invoke();
    }

    /// <summary>
    /// Disposes every generated layer and then empties both lists; the profiles themselves are not
    /// disposed.
    /// </summary>
    public void Dispose()
    {
      foreach (var element in SequenceFillings.SelectMany(list => list))
      {
        element.Dispose();
      }

      _fillingProfiles.Clear();
      _sequenceFillings.Clear();
    }
  }
}
