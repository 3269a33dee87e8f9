namespace WelleRo.TeltaLix.Enums
{
    /// <summary>
    /// The channel a build is released on; a build names it as the suffix of its informational
    /// version, for example 1.2.3-beta.
    /// </summary>
    public enum ReleaseMode
    {
        Release,
        Beta
    }
}
