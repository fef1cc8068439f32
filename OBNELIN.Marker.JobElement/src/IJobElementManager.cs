using System;
using System.Collections.Generic;
using OBNELIN.Marker.Common;
using OBNELIN.Marker.VectorGraphicElement;
using OBNELIN.Marker.VectorGraphicElement.MetafileCommand;

namespace OBNELIN.Marker.JobElement
{
	/// <summary>
	/// A service for different operations on JobElements inside RAYSCRIPT.
	/// </summary>
	public interface IJobElementManager
	{
		/// <summary>
		/// Creates a non-shared JobElement object of a given Type. Only usable inside RAYSCRIPT.
		/// </summary>
		BaseJobElement Create(Type pluginType);

		/// <summary>
		/// Creates a non-shared JobElement object of a given Type. Only usable inside RAYSCRIPT.
		/// </summary>
		T Create<T>();

		/// <summary>
		/// Creates a JobElement object of a given Type. Only usable inside RAYSCRIPT.
		/// </summary>
		BaseJobElement Create(Metadata metadata);

		/// <summary>
		/// Copies all data within the source JobElementHolder as data objects to the targetJobElementHolder.
		/// </summary>
		JobElementHolder CopyJobElementHolder(JobElementHolder sourceJobElementHolder,
											  JobElementHolder targetJobElementHolder);

		/// <summary>
		/// Recursively clones the given list of jobElementHolders into a new list with no reference dependencies.
		/// </summary>
		IList<JobElementHolder> Clone(IList<JobElementHolder> jobElementHolders);

		/// <summary>
		/// Recursively clones the given JobElementHolder
		/// </summary>
		JobElementHolder Clone(JobElementHolder jobElementHolder);

		/// <summary>
		/// These accept any sequence and return a read-only list.
		/// </summary>
		IReadOnlyList<BaseMetafileCommand> CloneMetafileCommands(
			IEnumerable<BaseMetafileCommand> metafileCommands);

		IReadOnlyList<VectorGraphicPath> ClonePaths(IEnumerable<VectorGraphicPath> paths);

		IReadOnlyList<VectorGraphicLayer> CloneLayers(IEnumerable<VectorGraphicLayer> layers);

		/// <summary>
		/// Returns a Dictionary that maps available JobElement Interface type to placeable JobElement types.
		/// </summary>
		IDictionary<Type, IList<Type>> GetJobElementTypeMap();

		/// <summary>
		/// Returns a list of types, the same shape as one value in GetJobElementTypeMap.
		/// </summary>
		IList<Type> GetJobElementType(Type categoryType);

		/// <summary>
		/// Split all paths for all layers within the given jobElementHolder
		/// </summary>
		IList<JobElementHolder> SplitAllPaths(JobElementHolder jobElementHolder,
											  IDictionary<string, ISet<Guid>> groupedPathsMap);
	}
}
