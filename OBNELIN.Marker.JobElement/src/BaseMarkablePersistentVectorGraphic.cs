namespace OBNELIN.Marker.JobElement
{
    using GlmSharp;
    using OBNELIN.Marker.VectorGraphicElement;
    using System;

    /// <summary>
    /// Special base for markable vector graphics which are contained in the device drivers' internal buffer.
    /// Interestingly only by overriding Rebuild the persisting behaviour can be structurally achieved.
    /// </summary>
    public abstract class BaseMarkablePersistentVectorGraphic : BaseMarkableVectorGraphic
    {
        /// <summary>
        /// Serializes rebuilds of this instance, so clearing the bounding box map, clearing the
        /// fill list and rebuilding never interleave between threads.
        /// </summary>
        private readonly object _rebuildLock = new object();

        protected BaseMarkablePersistentVectorGraphic()
        {
            PersistVectorGraphic = true;
        }

        /// <summary>Imports a vector graphic file for usage</summary>
        public abstract string ImportVectorGraphic(ImportSettings settings);

        public abstract ImportSettings GetImportSettings();

        /// <summary>
        /// Builds the vector graphics' content for the given command list type.
        /// </summary>
        /// <param name="modelMatrix">The model matrix describing the current reference coordinate system.</param>
        /// <param name="type"></param>
        protected internal override void Rebuild(dmat4 modelMatrix, CommandListType type)
        {
            lock (_rebuildLock)
            {
                // A dirty element has stale cached boxes; clearing them first makes the rebuild
                // compute fresh ones.
                if (IsDirty)
                    BoundingBoxMap.Clear();

                // Only fillings are cleared beforehand; a text rebuild leaves the existing fill
                // commands in the buffer.
                if (type == CommandListType.Fill)
                    VectorGraphicEngine.Clear(CommandListType.Fill);

                try
                {
                    // Every type other than Text, including Fill, is rebuilt as fillings.
                    switch (type)
                    {
                        case CommandListType.Text:
                            VectorGraphicEngine.BuildTextLayers();
                            break;

                        default:
                            BuildFillings(modelMatrix);
                            break;
                    }

                    // As GetBoundingBox does after a rebuild; the configuration's flag stays for
                    // the executors.
                    IsDirty = false;
                }
                catch (Exception)
                {
                    // On failure both dirty flags are reset before rethrowing, so the failed
                    // content is not rebuilt again until something marks it dirty anew.
                    IsDirty = false;
                    MarkableConfiguration.IsDirty = false;
                    throw;
                }
            }
        }
    }
}
