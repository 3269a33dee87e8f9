/*
 * Holds the settings that ServiceManager methods read. ServiceOptions supplies the defaults and
 * completes the precedence order.
 */
using System;
using ServiceManager.Enums;

namespace ServiceManager.Interfaces
{
    /// <summary>
    /// Provides configurations for <see cref="Classes.ServiceManager"/> methods.
    /// </summary>
    public interface IServiceOptions
    {
        ServiceCommand[] AllowedCommands { get; set; }
        /// <summary>
        /// Sets the order in which combined command flags are carried out.
        /// </summary>
        ServiceCommand[] Precedence { get; set; }
        string ServiceName { get; set; }
        string AssemblyPath { get; set; }
        TimeSpan ShortTimeout { get; set; }
        TimeSpan LongTimeout { get; set; }
        bool Ignore { get; set; }
        void ValidateAssembly();
        void ValidateAssemblyPath();
    }
}
