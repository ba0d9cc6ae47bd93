namespace CcWanPipesClientLib
{
    /// <summary>
    /// Implemented by the library's caller and handed to CcWanPipesClient, which reports every
    /// error through it instead of throwing.
    /// </summary>
    public interface IPipesErrorHandler
    {
        void HandleError(string errorMsg);
    }
}
