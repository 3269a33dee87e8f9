#region Using Directives

using System;

#endregion // Using Directives

namespace JaltaVan.Messaging.Messages
{
    /// <summary>
    /// State messages form the basis for all communication.
    /// </summary>
    [Serializable]
    public abstract class StateMessage : Message
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StateMessage" /> class.
        /// </summary>
        protected StateMessage()
        {
        }

        /// <summary>
        /// Gets the state identifier.
        /// </summary>
        /// <value>The state identifier.</value>
        public string StateId
        {
            get
            {
                var type = this.GetType();
                // The identifier is the full type name without assembly, so two message types with
                // the same namespace and name in different assemblies share one state id.
                return type.Namespace + "." + type.Name;
            }
        }
    }
}
