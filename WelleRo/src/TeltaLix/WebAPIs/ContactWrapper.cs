/*
 * Builds a contact-form submission from the user id, optional email, message, product, platform,
 * app version and OS version, then posts it as a multipart form. Initialize must run before
 * PushToApi, because it fills the shared form fields, headers and URL that PushToApi reads. The
 * test-mode subclass sends nothing. The normal one attaches files only when at least one file
 * entry is present.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using WelleRo.Utilities;
using WelleRo.WindowsUtils;

namespace WelleRo.TeltaLix.WebAPIs
{
    #region Base Class
    public abstract class ContactWrapperBase : IContactWrapper
    {
        internal const string ContactUrl = "https://api.vpn-provider.example/contact";
        protected NameValueCollection _formContent = new NameValueCollection();
        protected WebHeaderCollection _webHeaders = new WebHeaderCollection();
        protected IDictionary<string, IEnumerable<string>> _formFiles;
        protected string _contactUrl;

        public abstract void PushToApi();

        public string UserID => _formContent["userid"];
        public string Message => _formContent["message"];

        /// <summary>
        /// Maps the stored description string back to the enum, so this property depends on
        /// Initialize having written the "type" field first.
        /// </summary>
        public ContactTypes ContactType => EnumUtilities.GetValueFromDescription<ContactTypes>(_formContent["type"]);
        
        public void Initialize(string userId, string userEmail, string message, IDictionary<string, IEnumerable<string>> files,
            ContactTypes contactType = ContactTypes.Feedback,
            string contactUrl = ContactUrl)
        {
            // Files are kept across calls. Using the other overload later leaves earlier files in
            // place.
            _formFiles = files;
            Initialize(userId, userEmail, message, contactType, contactUrl);
        }

        public void Initialize(string userId, string userEmail, string message,
            ContactTypes contactType = ContactTypes.Feedback,
            string contactUrl = ContactUrl)
        {
            var application = this.Resolve<IInformation>();
            var windows = this.Resolve<IWindowsInformation>();

            _contactUrl = contactUrl;
            _formContent["type"] = contactType.GetEnumDescription();
            _formContent["userid"] = userId;

            // An empty or null email is left out entirely. A non-empty one goes both into the form
            // and into a request header.
            if (!String.IsNullOrEmpty(userEmail))
            {
                _formContent["user_email"] = userEmail;
                _webHeaders["optional_email_address"] = userEmail;
            }

            _formContent["message"] = message;
            _formContent["product"] = application.ProductName;
            _formContent["platform"] = "Windows";
            _formContent["app_version"] = application.ApplicationVersionWithReleaseMode;
            _formContent["os_version"] = windows.VersionString;
        }
    }
    #endregion

    #region Test Mode
    public class TestModeContactWrapper : ContactWrapperBase, IContactWrapper
    {
        public override void PushToApi()
        {
        }
    }
    #endregion

    #region Normal Mode
    public class ContactWrapper : ContactWrapperBase, IContactWrapper
    {
        public override void PushToApi()
        {
            var form = new MultipartForm(new Uri(_contactUrl), _webHeaders);

            var fields = _formContent.AllKeys.ToDictionary(k => k, k => _formContent[k]);
            // Counts entries across all file fields. A null dictionary, or one like
            // {"attachments": []}, totals 0, so the form is encoded without files.
            if ((_formFiles?.Sum(fileField => fileField.Value.Count()) ?? 0) == 0)
            {
                form.EncodeForm(fields);
            }
            else
            {
                form.EncodeForm(fields, _formFiles);
            }
            // Sends only after one of the EncodeForm calls has built the body.
            form.Send();
        }
    }
    #endregion
}
