using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelleRo.TeltaLix.WebAPIs;

namespace WelleRo.WebAPIs.TeltaLix
{
    /// <summary>
    /// A crash written as a .log file under the program's CrashData folder, and the sending of
    /// such files to the product's contact API as a bug report.
    /// </summary>
    public class CrashReport
    {
        private readonly string _applicationDataFolder;
        private readonly Exception _exception;
        private readonly string _message;
        private readonly IDictionary<string, string> _properties;

        public CrashReport(string applicationDataFolder, Exception exception, string message, IDictionary<string, string> properties)
        {
            _applicationDataFolder = applicationDataFolder;
            _exception = exception;
            _message = message;
            _properties = properties ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// Writes the report to CrashData/&lt;UTC time&gt;.log and gives its path.
        /// </summary>
        public string WriteCrashReportFile()
        {
            var folder = Path.Combine(_applicationDataFolder, "CrashData");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.log");

            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(_message))
                text.AppendLine(_message);
            foreach (var property in _properties)
                text.AppendLine($"{property.Key}: {property.Value}");
            text.AppendLine(_exception?.ToString());
            File.WriteAllText(path, text.ToString());
            return path;
        }

        /// <summary>
        /// Sends every crash report (*.log) of the given folders, with the given log files, in one
        /// bug report; does nothing when there is no report. Throws when the request fails.
        /// </summary>
        public static void ProcessCrashReports(IEnumerable<string> crashDirectories, IEnumerable<string> logFiles, string messageBody, string userId, string canonicalUserName)
        {
            var reports = crashDirectories.Where(Directory.Exists)
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*.log", SearchOption.TopDirectoryOnly))
                .ToList();
            if (reports.Count == 0)
                return;

            var contact = new ContactWrapper();
            contact.Initialize(userId, null, $"Crash reports of {canonicalUserName}. {messageBody}",
                new Dictionary<string, IEnumerable<string>> { ["attachment"] = reports.Concat(logFiles).ToList() },
                ContactTypes.Bug, new Uri(TeltaLixApi.BaseAddress, "contact").ToString());
            contact.PushToApi();
        }
    }
}
