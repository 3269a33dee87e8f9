namespace JaltaVan.Messaging
{
    /// <summary>
    /// The ITagFactory provides an interface through which consumers can request an individual Tag to mark a message with,
    /// which may be separates from the mechanisms used to resolve those messages.
    /// </summary>
    public interface ITagFactory
    {
        /// <summary>
        /// Return a new assigned tag.
        /// </summary>
        /// <returns>A new tag whose value is guaranteed unique as long as this object is alive.</returns>
        Tag GetNewTag();

        /// <summary>
        /// Returns a tag derived from an existing tag, so a follow-up message can be linked to the
        /// one that carried it.
        /// </summary>
        Tag ChainTo(Tag tag);
    }
}
