using System;
using System.Threading.Tasks;

namespace WelleRo.Networking.Tumbling
{
	/// <summary>
	/// Holds a list of domains that serve the same API and the one of them that last worked.
	/// </summary>
	public interface ITumbler : IDisposable
	{
		string Name { get; }

		/// <summary>
		/// While paused, tumbling does not probe any domain.
		/// </summary>
		bool Paused { set; }

		Uri LastSuccessfulResult { get; }

		bool CanTumble(Uri address);

		/// <summary>
		/// Switches to the next domain that answers; the result is null when none other does.
		/// </summary>
		Task<Uri> TumbleTaskAsync();
	}
}
