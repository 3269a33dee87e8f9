using ServiceManager.Classes;

namespace ServiceManager.Interfaces
{
    /// <summary>
    /// Parses the helper tool's command line, which ServiceRepair builds as a numeric command
    /// string followed by a quoted log path.
    /// </summary>
    public interface IArgumentParser
    {
        /// <summary>
        /// Parses an argument array and converts it into a more manageable format, <see cref="ArgumentContainer" />.
        /// </summary>
        /// <param name="args">Arguments passed in from Main(string[])</param>
        /// <returns><ArgumentContainer /> containing parsed arguments</returns>
        /// <remarks>This method throws no exceptions</remarks>
        ArgumentContainer Parse(params string[] args);

        /// <summary>
        /// Verifies whether a given set of arguments are valid and could be parsed correctly. This method throws no exceptions.
        /// </summary>
        /// <param name="args">Arguments passed in from Main(string[])</param>
        void Validate(params string[] args);
    }
}
