using CybeDex.Enums;
using CybeDex.Interfaces;
using Newtonsoft.Json;

namespace CybeDex
{
	/// <summary>
	/// The system alert as the backend's JSON reply carries it.
	/// </summary>
	public class SystemAlert : IVpnSystemAlert
	{
		[JsonProperty(PropertyName = "id")]
		public int Id { get; set; }

		[JsonProperty(PropertyName = "text")]
		public string Text { get; set; }

		[JsonProperty(PropertyName = "link")]
		public string Link { get; set; }

		[JsonProperty(PropertyName = "status")]
		public HealthStatus Status { get; set; }
	}
}
