/*
 * Numbering starts at 1, so All is 1 through NoGood at 4, and the default value 0 has no name.
 */
namespace JaltaVan.Channels.Pipes
{
    internal enum UiChoice
    {
        All = 1,

        NoUI,

        NoBad,

        NoGood
    }
}
