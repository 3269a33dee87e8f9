using Newtonsoft.Json;

namespace CybeDex
{
	public class SystemAlertWrapper
	{
		/// <summary>
		/// The reply key "system-alert" has a hyphen and cannot be a C# name, so this attribute
		/// maps it. If the key is absent, SystemAlert stays null.
		/// </summary>
		[JsonProperty(PropertyName = "system-alert")]
		public SystemAlert SystemAlert { get; set; }

		public SystemAlertWrapper()
		{
			// Empty constructor, since properties are initialized to their default values
		}
	}
}
