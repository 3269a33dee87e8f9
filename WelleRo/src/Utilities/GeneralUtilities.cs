namespace WelleRo.Utilities
{
    /// <summary>
    /// The general utilities that programs register beside the file, image and registry ones; it
    /// holds nothing that a caller uses yet.
    /// </summary>
    public interface IGeneralUtilities
    {
    }

    public class GeneralUtilities : IGeneralUtilities
    {
    }
}
