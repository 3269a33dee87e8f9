// Ignore Spelling: App IPC

using System;
using System.Runtime.Serialization;

namespace JaltaVan.Messaging.Messages.Examples
{
    /// <summary>
    /// Class AppInfoMessage.
    /// Implements the <see cref="JaltaVan.Messaging.Messages.Message" />
    /// </summary>
    /// <seealso cref="JaltaVan.Messaging.Messages.Message" />
    [Serializable]
    [DataContract]
    public class AppInfoMessage : Message
    {
        #region Properties

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        [DataMember]
        public string Name { get; }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        [DataMember]
        public Version Version { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AppInfoMessage"/> class.
        /// </summary>
        /// <param name="version">The version.</param>
        /// <param name="name">The name.</param>
        public AppInfoMessage(Version version, string name)
        {
            Version = version;
            Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppInfoMessage"/> class.
        /// </summary>
        /// <param name="info">The info.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="ArgumentNullException">info</exception>
        protected AppInfoMessage(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // A missing or non-string Name entry leaves Name null rather than failing
            // deserialization.
            Name = TryGet<string>(info, nameof(Name));
            // Version is stored as text; a missing or unparsable entry leaves Version null. For
            // example "1.2.3" becomes a Version with Major 1, Minor 2, Build 3.
            if (Version.TryParse(TryGet<string>(info, nameof(Version)), out Version version))
            {
                Version = version;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Serializes the specified information.
        /// </summary>
        /// <param name="info">The information.</param>
        /// <param name="context">The context.</param>
        /// <exception cref="ArgumentNullException">info</exception>
        protected override void Serialize(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            // Null values are skipped rather than written, which is why the reading side tolerates
            // missing entries.
            if (Name != null)
            {
                info.AddValue(nameof(Name), Name);
            }

            Version version = Version;
            if (version != null)
            {
                // Written as a string so the reading constructor can parse it back with
                // Version.TryParse.
                info.AddValue(nameof(Version), version.ToString());
            }
        }

        #endregion
    }
}
