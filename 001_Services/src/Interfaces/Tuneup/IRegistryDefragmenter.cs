/* The registry defragmenter: analyses the hive files and, when asked, compacts them, reporting each
   step through RegistryDefragProgressUpdated; StopRegistryDefrag ends a run between hives. */
using System;
using Services.Tuneup;

namespace Services.Interfaces.Tuneup
{
    public interface IRegistryDefragmenter
    {
        event EventHandler<RegistryDefragProgressEventArgs> RegistryDefragProgressUpdated;
        void RegistryDefrag(DefragmentationMode mode);
        void StopRegistryDefrag();
    }
}
