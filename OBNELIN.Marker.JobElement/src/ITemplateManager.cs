/*
 * Manages two kinds of named templates. Job element templates are created per element type, saved
 * from a holder, and listed by Metadata. Filling templates are lists of filling profiles applied
 * to vector graphics. Both kinds can be applied, saved, listed, deleted and renamed, and job
 * element templates can also be marked as default.
 */
using System.Collections.Generic;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.Filling;

namespace OBNELIN.Marker.JobElement
{
	public interface ITemplateManager
	{
		JobElementHolder CreateFromDefaultTemplate(System.Type jobElementType);
		JobElementHolder CreateFromTemplate(string templateName, System.Type jobElementType);
		bool HasDefaultJobElementTemplate(System.Type jobElementType);
		bool ApplyDefaultJobElementTemplate(JobElementHolder jobElementHolder);
		bool ApplyJobElementTemplate(string templateName, JobElementHolder jobElementHolder);
		/// <summary>
		/// The two include flags choose whether the fillings and the transformation are saved along
		/// with the template.
		/// </summary>
		void SaveJobElementTemplate(string templateName,
									JobElementHolder jobElementHolder,
									bool isDefault,
									bool includeFilling,
									bool includeTransformation);
		bool HasJobElementTemplate(JobElementHolder jobElementHolder);
		IList<(bool? isDefault, string name)> GetJobElementTemplateNames(Metadata metadata);
		void DeleteJobElementTemplate(string templateName, Metadata metadata);
		void RenameJobElementTemplate(string templateName, Metadata metadata, string newName);
		void UpdateJobElementTemplateDefault(string templateName, Metadata metadata, bool isDefault);
		IList<BaseFillingProfile> GetFillingTemplates(string templateName);
		/// <summary>
		/// clearFillings chooses whether the existing fillings are cleared when the template is
		/// applied.
		/// </summary>
		void ApplyFillingTemplate(string templateName, BaseMarkableVectorGraphic jobElement, bool clearFillings);
		void ApplyFillingTemplate(string templateName, BaseVectorGraphicElement vectorGraphicElement, bool clearFillings);
		void SaveFillingTemplate(string templateName, BaseMarkableVectorGraphic jobElement);
		void SaveFillingTemplate(string templateName, IEnumerable<BaseFillingProfile> fillingProfiles);
		IList<string> GetFillingTemplateNames();
		void DeleteFillingTemplate(string templateName);
		void RenameFillingTemplate(string templateName, string newName);
	}
}
