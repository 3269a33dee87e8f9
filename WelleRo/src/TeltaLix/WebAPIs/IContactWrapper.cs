using System.Collections.Generic;

namespace WelleRo.TeltaLix.WebAPIs
{
    /// <summary>
    /// A message to support: filled by Initialize, sent by PushToApi.
    /// </summary>
    public interface IContactWrapper
    {
        string UserID { get; }

        string Message { get; }

        ContactTypes ContactType { get; }

        /// <summary>
        /// Files maps each form field name to the paths of the files sent under it.
        /// </summary>
        void Initialize(string userId, string userEmail, string message, IDictionary<string, IEnumerable<string>> files,
            ContactTypes contactType = ContactTypes.Feedback,
            string contactUrl = ContactWrapperBase.ContactUrl);

        void Initialize(string userId, string userEmail, string message,
            ContactTypes contactType = ContactTypes.Feedback,
            string contactUrl = ContactWrapperBase.ContactUrl);

        void PushToApi();
    }
}
