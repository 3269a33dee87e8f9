/*
 * A registry key seen through its name and settable counts, whose named values can be read,
 * written and listed.
 */
namespace WelleRo.Utilities
{
    /// <summary>
    /// A registry key's named values.
    /// </summary>
    public interface IWindowsRegistryKey
    {
        string Name { get; set; }

        int SubKeyCount { get; set; }

        int ValueCount { get; set; }

        object FindValue(string stringToMatch);

        object GetValue(string name);

        void SetValue(string name, object value);

        string[] GetValueNames();
    }
}
