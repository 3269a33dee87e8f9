using System.ComponentModel;

namespace WelleRo.TeltaLix.WebAPIs
{
    /// <summary>
    /// The kinds of contact; each description is the type the contact API is sent.
    /// </summary>
    public enum ContactTypes
    {
        [Description("feedback")]
        Feedback,

        [Description("bug")]
        Bug,

        [Description("support")]
        Support
    }
}
