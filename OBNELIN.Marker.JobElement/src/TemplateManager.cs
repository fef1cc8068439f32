/*
 * Keeps job element templates and filling templates in environment-level configuration, under the
 * keys "JobElementTemplates" and "FillingTemplates". Job element templates are served from the
 * _templates cache after the first successful load, and every edit mutates that list before
 * SaveJobElementTemplates writes the whole list back. Filling templates are read from
 * configuration on each call and written back directly. Creating, applying and saving job element
 * templates match them by the exact runtime type of the job element, while listing, deleting,
 * renaming and changing the default match by plugin metadata type.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.Configuration;
using OBNELIN.Marker.DependencyFactory;
using OBNELIN.Marker.Device.Serialization;
using OBNELIN.Marker.JobElement.Plugin;
using OBNELIN.Marker.JobElement.Serialization;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;
using SkiaSharp;

namespace OBNELIN.Marker.JobElement {
  internal class TemplateManager : ITemplateManager {
    private IConfigurationManager _configurationManager;
    private JsonConverter[] _jsonConverters;
    private JobElementJsonContractResolver _jobElementJsonContractResolver;
    private readonly JsonSerializerSettings _jsonSerializerSettings;
    private IJobElementManager _jobElementManager;
    private IList<JobElementTemplate> _templates;

    /// <summary>
    /// InjectDependencies has to run first, because the settings initializer reads _jsonConverters
    /// and _jobElementJsonContractResolver, which are null until it runs. These settings are used
    /// for every save and for filling template loads.
    /// </summary>
    public TemplateManager() {
      InjectDependencies();
      _jsonSerializerSettings = new JsonSerializerSettings {
        Converters = _jsonConverters,
        ContractResolver = _jobElementJsonContractResolver
      };
    }

    private void InjectDependencies() {
      IConfigurationManager configurationManager = InstanceResolver.Create<IConfigurationManager>();
      _configurationManager = configurationManager;

      JsonConverter[] remoteServiceJsonConverters = InstanceResolver.Create<JsonConverter[]>();
      BaseFreshJobElementJsonConverter[] baseFreshJobElementJsonConverters = InstanceResolver.Create<BaseFreshJobElementJsonConverter[]>();
      DeviceControllerJsonConverter deviceControllerJsonConverter = InstanceResolver.Create<DeviceControllerJsonConverter>();

      // Converters are laid out as remote service converters, then fresh job element converters,
      // then the device controller converter; with 3 and 2 resolved, the array has 6 slots and the
      // device controller converter sits at index 5. Newtonsoft.Json uses the first converter
      // whose CanConvert accepts a type, so this order decides precedence.
      _jsonConverters = new JsonConverter[remoteServiceJsonConverters.Length + baseFreshJobElementJsonConverters.Length + 1];
      remoteServiceJsonConverters.CopyTo(_jsonConverters, 0);
      baseFreshJobElementJsonConverters.CopyTo(_jsonConverters, remoteServiceJsonConverters.Length);
      _jsonConverters[remoteServiceJsonConverters.Length + baseFreshJobElementJsonConverters.Length] = deviceControllerJsonConverter;

      // Stored for LoadJobElementTemplates, which passes it as the ReferenceResolverProvider when
      // reading templates with preserved object references.
      _jsonReferenceResolverFactory = InstanceResolver.Create<Func<IReferenceResolver>>();
      _jobElementJsonContractResolver = InstanceResolver.Create<JobElementJsonContractResolver>();
      _jobElementManager = InstanceResolver.Create<IJobElementManager>();
    }

    public JobElementHolder CreateFromDefaultTemplate(Type jobElementType) {
      // A null name makes CreateFromTemplate choose the type's default template.
      return CreateFromTemplate(null, jobElementType);
    }

    public JobElementHolder CreateFromTemplate(string templateName, Type jobElementType) {
      IList<JobElementTemplate> templates = LoadJobElementTemplates();
      // Exact type equality: a template saved for a base or derived job element type does not
      // match.
      List<JobElementTemplate> templateList = templates.Where(x => x.Type == jobElementType).ToList();
      if (templateList.Count == 0)
        return null;

      // Blank or whitespace names select the first template flagged IsDefault; otherwise the first
      // whose name matches ignoring case under the current culture. Either miss returns null.
      JobElementTemplate template = string.IsNullOrWhiteSpace(templateName) ? templateList.FirstOrDefault(x => x.IsDefault)
                                                                            : templateList.FirstOrDefault(x => string.Equals(x.Name, templateName, StringComparison.CurrentCultureIgnoreCase));
      if (template == null)
        return null;

      // The caller gets a clone made by the job element manager, not the holder kept in the cached
      // template list.
      JobElementHolder result = _jobElementManager.Clone(template.JobElementHolder);

      return result;
    }

    public bool HasDefaultJobElementTemplate(Type jobElementType) {
      return LoadJobElementTemplates().Any(x => x.Type == jobElementType && x.IsDefault);
    }

    public bool ApplyDefaultJobElementTemplate(JobElementHolder jobElementHolder) {
      // The empty name is never looked at because useDefault is true.
      return ApplyJobElementTemplate(string.Empty, jobElementHolder, true);
    }

    public bool ApplyJobElementTemplate(string templateName, JobElementHolder jobElementHolder) {
      return ApplyJobElementTemplate(templateName, jobElementHolder, false);
    }

    /// <summary>
    /// Needs a non-null JobElement on the holder, since its runtime type selects the candidates.
    /// Returns false when no template of that type exists or none is default or named as asked;
    /// otherwise copies the template into the holder and returns true, even when the template has
    /// no holder and nothing is copied.
    /// </summary>
    private bool ApplyJobElementTemplate(string templateName, JobElementHolder jobElementHolder, bool useDefault) {
      IList<JobElementTemplate> templates = LoadJobElementTemplates();
      List<JobElementTemplate> templateList = templates.Where(x => x.Type == jobElementHolder.JobElement.GetType()).ToList();
      if (templateList.Count == 0)
        return false;

      JobElementTemplate jobElementTemplate;
      if (useDefault) {
        jobElementTemplate = templateList.FirstOrDefault(x => x.IsDefault);
        if (jobElementTemplate == null)
          return false;
      } else {
        jobElementTemplate = templateList.FirstOrDefault(x => string.Equals(x.Name, templateName, StringComparison.CurrentCultureIgnoreCase));
        if (jobElementTemplate == null)
          return false;
      }

      DoApplyTemplate(jobElementHolder, jobElementTemplate.JobElementHolder);
      return true;
    }

    private Func<IReferenceResolver> _jsonReferenceResolverFactory;

    /// <summary>
    /// Returns the cached list when present, so later edits work on the same instance that
    /// SaveJobElementTemplates writes out. An empty load yields an empty list that is cached too;
    /// a failed load yields an empty list that is not cached, and saving is refused until a load
    /// succeeds.
    /// </summary>
    private IList<JobElementTemplate> LoadJobElementTemplates() {
      if (_templates != null) {
        return _templates;
      }
      try {
        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings {
          PreserveReferencesHandling = PreserveReferencesHandling.Objects,
          ContractResolver = _jobElementJsonContractResolver,
          Converters = _jsonConverters,
          ReferenceResolverProvider = _jsonReferenceResolverFactory
        };

        _templates = _configurationManager.LoadConfiguration<IList<JobElementTemplate>>("JobElementTemplates", ConfigurationLevel.Environment, jsonSerializerSettings, true) ?? new List<JobElementTemplate>();
      } catch (Exception) {
        return new List<JobElementTemplate>();
      }
      return _templates;
    }

    /// <summary>
    /// The passed list becomes the cache before writing, so later loads return it even if
    /// SaveConfiguration throws.
    /// </summary>
    private void SaveJobElementTemplates(IList<JobElementTemplate> templates) {
      if (_templates == null)
        throw new InvalidOperationException("Job element templates could not be loaded.");
      _templates = templates;
      _configurationManager.SaveConfiguration(templates, "JobElementTemplates", ConfigurationLevel.Environment, _jsonSerializerSettings, true);
    }

    /// <summary>
    /// Nothing happens when either holder is null; otherwise the job element manager copies the
    /// template holder's content into the target.
    /// </summary>
    private void DoApplyTemplate(JobElementHolder jobElementHolder, JobElementHolder jobElementHolderTemplate) {
      if (jobElementHolderTemplate == null)
        return;

      if (jobElementHolder != null)
        _jobElementManager.CopyJobElementHolder(jobElementHolderTemplate, jobElementHolder);
    }

    /// <summary>
    /// Needs a non-null JobElement on the holder. A null or empty name is stored as "No name". An
    /// existing template of the same type whose name matches ignoring case is overwritten in place;
    /// otherwise a new one is appended to the cached list, and the final SaveJobElementTemplates
    /// call writes the whole list.
    /// </summary>
    public void SaveJobElementTemplate(string templateName, JobElementHolder jobElementHolder, bool isDefault, bool includeFilling, bool includeTransformation) {
      IList<JobElementTemplate> templates = LoadJobElementTemplates();
      List<JobElementTemplate> templateList = templates.Where(x => x.Type == jobElementHolder.JobElement.GetType()).ToList();

      if (string.IsNullOrEmpty(templateName))
        templateName = "No name";

      JobElementTemplate template = templateList.FirstOrDefault(x => string.Equals(x.Name, templateName, StringComparison.CurrentCultureIgnoreCase));
      if (template == null) {
        template = new JobElementTemplate {
          Name = templateName
        };
        templates.Add(template);
      }

      // The holder is placed inside a fresh master flow element and that wrapper is cloned, so the
      // template stores a copy; the edits below act on template.JobElementHolder after this
      // assignment.
      JobMasterFlowJobElement masterFlowJobElement = _jobElementManager.Create<JobMasterFlowJobElement>();
      JobElementHolder masterFlowJHolder = new JobElementHolder();
      masterFlowJHolder.SetJobElement(masterFlowJobElement);
      masterFlowJobElement.AppendJobElementHolders(new List<JobElementHolder> { jobElementHolder });
      template.JobElementHolderWrapper = _jobElementManager.Clone(masterFlowJHolder);

      // Without filling, fillings are cleared at all three levels of the vector graphic: the
      // engine, each layer, and each path of each layer.
      if (!includeFilling && template.JobElementHolder.JobElement is BaseMarkableVectorGraphic vectorJobElement) { 

        vectorJobElement.VectorGraphicEngine.FillingManager.ClearAllFillings();
        foreach (var layer in vectorJobElement.VectorGraphicEngine.Layers) {
          layer.FillingManager.ClearAllFillings();
          foreach (var path in layer.Paths) {
            path.FillingManager.ClearAllFillings();
          }
        }
      }

      // Embedded bitmaps are also stored as PNG-encoded bytes in ExtraData; the stream is read out
      // only after the encoded data has been written into it.
      if (template.JobElementHolder.JobElement is BaseMarkableBitmapGraphic bitmapJobElement
          && bitmapJobElement.BitmapHolder.IsEmbedded) {
        using (MemoryStream ms = new MemoryStream()) {
          using (SKImage image = SKImage.FromBitmap(bitmapJobElement.BitmapHolder.Bitmap)) {
            using SKData data = image.Encode(SKEncodedImageFormat.Png, 80);
            data.SaveTo(ms);
          }
          template.ExtraData = ms.ToArray();
        }
      }

      // Without transformation, the model matrix is reset to identity both on the holder's
      // configuration and on the markable element's own configuration.
      if (!includeTransformation) {
        template.JobElementHolder.MarkableConfiguration.ModelMatrix = GlmSharp.dmat4.Identity;
        
        if (template.JobElementHolder.JobElement is BaseMarkableJobElement markableJobElement) {
          markableJobElement.MarkableConfiguration.ModelMatrix = GlmSharp.dmat4.Identity;
        }
      }

      // Only templates that already existed for this type are in templateList, so a new template
      // is not touched here; for example, saving "B" as default when "A" is default clears A's
      // flag, and the next line sets B's.
      if (isDefault) {
        foreach (JobElementTemplate existingTemplate in templateList) {
          existingTemplate.IsDefault = false;
        }
      }

      // Passing false for an existing default template leaves its type with no default.
      template.IsDefault = isDefault;

      SaveJobElementTemplates(templates);
    }

    public bool HasJobElementTemplate(JobElementHolder jobElementHolder) {
      // Matches by exact runtime type, like the create and apply methods.
      return LoadJobElementTemplates().Any(x => x.Type == jobElementHolder.JobElement.GetType());
    }

    public IList<(bool? isDefault, string name)> GetJobElementTemplateNames(Metadata metadata) {
      IList<JobElementTemplate> templates = LoadJobElementTemplates();
      if (templates.Count == 0)
        return new List<(bool? isDefault, string name)>();

      // Lists templates that have a holder whose element's plugin metadata type matches; the flag
      // is replaced by null for bitmap and persistent vector graphic elements and kept for all
      // others.
      return templates.Where(x => x.JobElementHolder != null && x.JobElementHolder.JobElement.PluginMetadata.Type == metadata.Type).Select(x => ((bool?) (x.JobElementHolder.JobElement is BaseMarkableBitmapGraphic || x.JobElementHolder.JobElement is BaseMarkablePersistentVectorGraphic ?  (bool?) null : x.IsDefault), x.Name)).ToList();
    }

    public void DeleteJobElementTemplate(string templateName, Metadata metadata) {
      IList<JobElementTemplate> templates = LoadJobElementTemplates();
      if (templates.Count == 0)
        return;

      // Names are compared ordinally and case-sensitively here. Matches are collected into a
      // separate list first, so removing them from templates does not disturb the enumeration; the
      // list is saved even when nothing was removed.
      List<JobElementTemplate> templateList = templates.Where(x => x.JobElementHolder.JobElement.PluginMetadata.Type == metadata.Type && x.Name == templateName).ToList();
      foreach (JobElementTemplate template in templateList) {
        templates.Remove(template);
      }

      SaveJobElementTemplates(templates);
    }

    public void RenameJobElementTemplate(string templateName, Metadata metadata, string newName) {
      IList<JobElementTemplate> templates = LoadJobElementTemplates();
      // Renames every template of that metadata type whose name equals templateName exactly; with
      // no match it returns without saving.
      List<JobElementTemplate> templateList = templates.Where(x => x.JobElementHolder.JobElement.PluginMetadata.Type == metadata.Type && x.Name == templateName).ToList();
      if (templateList.Count == 0)
        return;

      foreach (JobElementTemplate template in templateList) {
        template.Name = newName;
      }

      SaveJobElementTemplates(templates);
    }

    public void UpdateJobElementTemplateDefault(string templateName, Metadata metadata, bool isDefault) {
      IList<JobElementTemplate> templates = LoadJobElementTemplates();
      // Setting a default first clears the flag on every template of the metadata type, then sets
      // it on the name matches; clearing touches only the matches. With A default, passing B and
      // true leaves A false and B true; passing A and false leaves no default.
      List<JobElementTemplate> templateList = templates.Where(x => x.JobElementHolder.JobElement.PluginMetadata.Type == metadata.Type).ToList();

      List<JobElementTemplate> templateUpdateList = templateList.Where(x => x.Name == templateName).ToList();
      if (templateUpdateList.Count == 0)
        return;

      if (isDefault) {
        foreach (JobElementTemplate template in templateList) {
          template.IsDefault = false;
        }
      }

      foreach (JobElementTemplate template in templateUpdateList) {
        template.IsDefault = isDefault;
      }

      SaveJobElementTemplates(templates);
    }

    public IList<BaseFillingProfile> GetFillingTemplates(string templateName) {
      IList<FillingTemplate> templates = LoadFillingTemplates();
      // A missing or unreadable filling configuration and an unknown name both give an empty list;
      // a hit returns the template's own Fillings list.
      if (templates == null)
        return new List<BaseFillingProfile>();

      FillingTemplate template = templates.FirstOrDefault(x => string.Equals(x.Name, templateName, StringComparison.CurrentCultureIgnoreCase));
      if (template == null)
        return new List<BaseFillingProfile>();

      return template.Fillings;
    }

    public void ApplyFillingTemplate(string templateName, BaseMarkableVectorGraphic jobElement, bool clearFillings) {
      ApplyFillingTemplate(templateName, jobElement.VectorGraphicEngine, clearFillings);
    }

    public void ApplyFillingTemplate(string templateName, BaseVectorGraphicElement vectorGraphicElement, bool clearFillings) {
      IList<BaseFillingProfile> fillings = GetFillingTemplates(templateName);
      // With no fillings found the element is left unchanged, even when clearFillings is true;
      // otherwise old fillings are cleared only on request, and each template profile is added in
      // stored order.
      if (fillings.Count == 0)
        return;

      IFillingManager fillingManager = vectorGraphicElement.FillingManager;
      if (clearFillings)
        fillingManager.ClearAllFillings();

      foreach (BaseFillingProfile filling in fillings) {
        fillingManager.AddFilling(filling);
      }
    }

    public void SaveFillingTemplate(string templateName, BaseMarkableVectorGraphic jobElement) {
      SaveFillingTemplate(templateName, jobElement.VectorGraphicEngine.FillingManager.FillingProfiles);
    }

    public void SaveFillingTemplate(string templateName, IEnumerable<BaseFillingProfile> fillingProfiles) {
      // Loads without the try/catch of LoadFillingTemplates, so a configuration read error
      // propagates from here instead of becoming an empty list; a null result starts a new list.
      IList<FillingTemplate> templates = _configurationManager.LoadConfiguration<IList<FillingTemplate>>("FillingTemplates", ConfigurationLevel.Environment, _jsonSerializerSettings, true) ?? new List<FillingTemplate>();
      FillingTemplate template = templates.FirstOrDefault(x => string.Equals(x.Name, templateName, StringComparison.CurrentCultureIgnoreCase));

      // A name match ignoring case keeps the template and replaces its fillings; otherwise a new
      // template is appended.
      if (template == null) {
        template = new FillingTemplate {
          Name = templateName
        };
        templates.Add(template);
      } else
        template.Fillings.Clear();

      foreach (BaseFillingProfile filling in fillingProfiles) {
        template.Fillings.Add(filling);
      }

      _configurationManager.SaveConfiguration(templates, "FillingTemplates", ConfigurationLevel.Environment, _jsonSerializerSettings, true);
    }

    public IList<string> GetFillingTemplateNames() {
      IList<FillingTemplate> templates = LoadFillingTemplates();
      if (templates == null)
        return new List<string>();

      return templates.Select(x => x.Name).ToList();
    }

    public void DeleteFillingTemplate(string templateName) {
      IList<FillingTemplate> templates = LoadFillingTemplates();
      if (templates == null)
        return;

      // Exact-name matches are collected first so removal does not disturb enumeration; the list
      // is saved even when nothing matched, but a failed load returns without saving.
      List<FillingTemplate> templateList = templates.Where(x => x.Name == templateName).ToList();
      foreach (FillingTemplate template in templateList) {
        templates.Remove(template);
      }

      _configurationManager.SaveConfiguration(templates, "FillingTemplates", ConfigurationLevel.Environment, _jsonSerializerSettings, true);
    }

    public void RenameFillingTemplate(string templateName, string newName) {
      IList<FillingTemplate> templates = LoadFillingTemplates();
      if (templates == null)
        return;

      // The lazy query is enumerated once and changes only Name, not the list, and the list is
      // saved whether or not anything matched.
      IEnumerable<FillingTemplate> templateList = templates.Where(x => x.Name == templateName);
      foreach (FillingTemplate template in templateList) {
        template.Name = newName;
      }


      _configurationManager.SaveConfiguration(templates, "FillingTemplates", ConfigurationLevel.Environment, _jsonSerializerSettings, true);
    }

    private IList<FillingTemplate> LoadFillingTemplates() {
      IList<FillingTemplate> fillingTemplates;
      try {
        // Any load exception becomes null, so callers treat a missing and an unreadable
        // configuration the same way.
        fillingTemplates = _configurationManager.LoadConfiguration<IList<FillingTemplate>>("FillingTemplates", ConfigurationLevel.Environment, _jsonSerializerSettings, true);
      } catch (Exception) { 
        fillingTemplates = null;
      }
      return fillingTemplates;
    }
  }
}
