using System;
using System.Linq;
using System.Reflection;
using Catel.IoC;
using ServiceManager.Interfaces;

namespace ServiceManager.Classes
{
    /// <summary>
    /// The setting SERVICE_CONTROL_MANAGER (an environment variable, so the programs this one
    /// starts see it too) names an assembly that stands in for the Windows service control
    /// manager; its INativeMethods and IServiceControllerFactory replace the real ones. Without
    /// the setting nothing changes.
    /// </summary>
    public static class ServiceControlManagerSetting
    {
        public static void Apply()
        {
            var assemblyName = Environment.GetEnvironmentVariable("SERVICE_CONTROL_MANAGER");
            if (string.IsNullOrEmpty(assemblyName))
            {
                return;
            }
            var types = Assembly.Load(assemblyName).GetTypes();
            ServiceLocator.Default.RegisterInstance<INativeMethods>(Create<INativeMethods>(types));
            ServiceLocator.Default.RegisterInstance<IServiceControllerFactory>(Create<IServiceControllerFactory>(types));
        }

        private static T Create<T>(Type[] types)
        {
            return (T)Activator.CreateInstance(types.First(type => typeof(T).IsAssignableFrom(type)));
        }
    }
}
