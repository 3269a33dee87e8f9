using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WelleRo.Networking.Tumbling
{
	/// <summary>
	/// Routes requests for a set of API addresses to the domain that last answered, switching to
	/// another domain when requests fail.
	/// </summary>
	public interface ITumblerManager
	{
		event Action<ITumbler> TumblerTumbled;

		IList<ITumbler> RegisteredTumblers { get; }

		void RegisterTumbler(string name, string domainListCommaSeparated, string testPath, string initialDomain, string overriddenHostname = "");

		void RegisterTumbler(ITumbler tumbler);

		void UnregisterTumblersByName(string name);

		ITumbler GetTumblerByName(string name);

		ITumbler GetTumblerFor(Uri address);

		void PauseTumbling();

		void ResumeTumbling();

		Task TryRequestAsync(Uri request, Func<Uri, Task> operation);

		Task<T> TryRequestAsyncTask<T>(Uri request, Func<Uri, Task<T>> operation);
	}
}
