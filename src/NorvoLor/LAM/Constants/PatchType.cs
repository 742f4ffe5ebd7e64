namespace NorvoLor.LAM.Constants
{
    /// <summary>
    /// How the patches of a foliage type are built. DynamicPatch comes first, as it is the default
    /// everywhere; All is for jobs that take every type.
    /// </summary>
    public enum PatchType
    {
        DynamicPatch,
        GrassPatch,
        StaticPatch,
        All
    }
}
