/* What a registry defragmentation step reports, and whether a run only analyses or also compacts. */
namespace Services.Tuneup
{
    public enum ProgressType
    {
        FileAnalyzed,
        FileDefragmenting,
        FileDefragmented,
        AnalyzationProgress,
        DefragProgress
    }

    public enum DefragmentationMode
    {
        Analyze,
        AnalyzeAndDefrag
    }
}
