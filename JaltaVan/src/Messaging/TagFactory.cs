using System;
using WelleRo.Threading;
namespace JaltaVan.Messaging
{
    /// <summary>
    /// Used to tag certain messages such that linked responses can be goruped together - e.g. messages, and replies to those messages
    /// </summary>
    public class TagFactory : ITagFactory
    {
        /// <summary>
        /// The Counter used by this factory to mark tags
        /// </summary>
        public AtomicCounter Counter { get; }

        /// <summary>
        /// Initializes a new instance of TagFactory with default values
        /// </summary>
        public TagFactory()
        {
            Counter = new AtomicCounter();
        }
        /// <summary>
        /// Initializes a new instance of TagFactor with a given set of values
        /// </summary>
        /// <exception cref="System.ArgumentNullException"></exception>
        public TagFactory(AtomicCounter counter)
        {
            Counter = counter ?? throw new ArgumentNullException("counter");
        }
        /// <summary>
        /// Gets a new tag that is the first in the chain
        /// </summary>
        public Tag GetNewTag()
        {
            // A fresh chain takes the next counter value and marks this side as both origin and
            // sender.
            return new Tag(Counter.Increment(), true) { OriginalSource = IpcSource.Local, Source = IpcSource.Local };
        }
        /// <summary>
        /// Returns a tag in response to the given tag
        /// </summary>
        /// <remarks>
        /// This tag, if it is not null, will be a response to the given tag, but not the first message in the chain.
        /// </remarks>
        public Tag ChainTo(Tag tag)
        {
            if (tag == null) return null;
            // A reply keeps the id and origin of the tag it answers so that Matches still pairs
            // them, while the sender becomes this side. A null tag gives a null reply tag instead
            // of an exception.
            return new Tag(tag.Id, false) { OriginalSource = tag.OriginalSource, Source = IpcSource.Local };
        }
    }
}
