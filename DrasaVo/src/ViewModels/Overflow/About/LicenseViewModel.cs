/*
 * Holds one dependency's name and license text for a row in a license list, and derives four UI
 * automation identifiers from that name. Setting DependencyName stores the value and then calls
 * SetAutomationIDs, which removes all whitespace from the name and wraps the result in a shared
 * prefix and a per-element suffix. The four ID properties are plain bindable values, so they stay
 * in step with the name only as long as it is changed through DependencyName.
 */
using System.Text.RegularExpressions;
using Catel.Data;

namespace DrasaVo.ViewModels.Overflow.About
{
    public class LicenseViewModel : FenlatecViewModel
    {
        #region Constructors
        public LicenseViewModel()
        {
        }
        #endregion

        #region Properties

        public static readonly PropertyData DependencyNameProperty = RegisterProperty(nameof(DependencyName), typeof(string));
        public string DependencyName
        {
            get { return GetValue<string>(DependencyNameProperty); }
            set
            {
                SetValue(DependencyNameProperty, value);
                // The IDs are rebuilt on every set, after the new name is stored, so they always
                // describe the current name.
                SetAutomationIDs(value); 
            }
        }

        public static readonly PropertyData LicenseTextProperty = RegisterProperty(nameof(LicenseText), typeof(string));
        public string LicenseText
        {
            get { return GetValue<string>(LicenseTextProperty); }
            set { SetValue(LicenseTextProperty, value); }
        }

        /// <summary>
        /// Matches any run of one or more whitespace characters; it is static because the pattern
        /// is the same for every instance.
        /// </summary>
        private static readonly Regex whitespace = new Regex(@"\s+");
        public static readonly PropertyData LicenseRowAutomationIDProperty = RegisterProperty(nameof(LicenseRowAutomationID), typeof(string));
        public string LicenseRowAutomationID
        {
            get { return GetValue<string>(LicenseRowAutomationIDProperty); }
            set { SetValue(LicenseRowAutomationIDProperty, value); }
        }

        public static readonly PropertyData RowContentAutomationIDProperty = RegisterProperty(nameof(RowContentAutomationID), typeof(string));
        public string RowContentAutomationID
        {
            get { return GetValue<string>(RowContentAutomationIDProperty); }
            set { SetValue(RowContentAutomationIDProperty, value); }
        }

        public static readonly PropertyData TextAutomationIDProperty = RegisterProperty(nameof(TextAutomationID), typeof(string));
        public string TextAutomationID
        {
            get { return GetValue<string>(TextAutomationIDProperty); }
            set { SetValue(TextAutomationIDProperty, value); }
        }

        public static readonly PropertyData ExpansionIconAutomationIDProperty = RegisterProperty(nameof(ExpansionIconAutomationID), typeof(string));
        public string ExpansionIconAutomationID
        {
            get { return GetValue<string>(ExpansionIconAutomationIDProperty); }
            set { SetValue(ExpansionIconAutomationIDProperty, value); }
        }

        /// <summary>
        /// Whitespace is deleted rather than replaced, so "Foo Bar" and "FooBar" give the same IDs.
        /// For example, "Foo Bar" becomes the slug "FooBar", which yields
        /// "LicensesLibraryFooBarTable", "LicensesLibraryFooBarLabel", "LicensesLibraryFooBarText"
        /// and "LicensesLibraryFooBarIcon".
        /// </summary>
        private void SetAutomationIDs(string newDependencyName)
        {
            var newDependencyNameSlug = whitespace.Replace(newDependencyName, string.Empty);
            LicenseRowAutomationID = "LicensesLibrary" + newDependencyNameSlug + "Table";
            RowContentAutomationID = "LicensesLibrary" + newDependencyNameSlug + "Label";
            TextAutomationID = "LicensesLibrary" + newDependencyNameSlug + "Text";
            ExpansionIconAutomationID = "LicensesLibrary" + newDependencyNameSlug + "Icon";
        }
        #endregion
    }
}
