namespace WelleRo.TeltaLix.WebAPIs.UpdateAPI
{
    /// <summary>
    /// Reads the JSON contents of the remote update file.
    /// </summary>
    /// <returns>The JSON text of the update file.</returns>
    public delegate string FetchUpdateJsonDelegate();
}
