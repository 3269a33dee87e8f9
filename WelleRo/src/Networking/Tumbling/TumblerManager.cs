/*
 * Keeps a lock-guarded registry of tumblers and routes outbound requests through them. A request
 * URI is matched to a tumbler, either directly or after swapping its hostname for a registered
 * override. It is then rewritten to that tumbler's last successful host, port and fragment before
 * the caller's operation runs. Connect, secure-channel and timeout failures, plus HTTP errors
 * other than 403, start a tumble that is not awaited, and TumblerTumbled fires when it yields a
 * result; the caught exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using WelleRo.Utilities;

namespace WelleRo.Networking.Tumbling
{
	
	public class TumblerManager : ITumblerManager
	{
		public event Action<ITumbler> TumblerTumbled;

		public IList<ITumbler> RegisteredTumblers
		{
			get
			{
				lock(Tumblers)
				{
					// Returns a copy built under the lock, so callers can enumerate it while other
					// threads register or unregister.
					return Tumblers.Select(tumbler => tumbler).ToList();
				}
			}
		}

		private IList<ITumbler> Tumblers { get; } = new List<ITumbler>();

        /// <summary>
        /// Maps a tumbler name to its override hostname so GetTumblerFor can match requests still
        /// addressed to the original host; Add throws on a duplicate name.
        /// </summary>
        private Dictionary<string, string> OverriddenHostnameTumblerNames { get; } = new Dictionary<string, string>();

		public void RegisterTumbler(string name, string domainListCommaSeparated, string testPath, string initialDomain, string overriddenHostname = "")
		{
			lock(Tumblers)
			{
				// Empty entries from stray commas, as in "a,,b,", are dropped; a non-empty entry
				// that is not an absolute URI makes the Uri constructor throw.
				List<Uri> domainList = domainListCommaSeparated.Split(',')?.Where(url => !string.IsNullOrEmpty(url))?.Select(url => new Uri(url))?.ToList();
				Uri initialDomainUri = new Uri(initialDomain);

                if(!string.IsNullOrWhiteSpace(overriddenHostname))
                {
                    OverriddenHostnameTumblerNames.Add(name, overriddenHostname);
                    // With an override the comma list is ignored, and the only domain is the
                    // initial domain with its hostname rewritten.
                    domainList = new List<Uri>() { initialDomainUri.ChangeHostnameRightParts(overriddenHostname) };
                    initialDomainUri = initialDomainUri.ChangeHostnameRightParts(overriddenHostname);
                }

                Tumblers.Add(new Tumbler(domainList, new Uri(testPath, UriKind.Relative), name, initialDomainUri));
			}
		}

		public void RegisterTumbler(ITumbler tumbler)
		{
			lock(Tumblers)
			{
				Tumblers.Add(tumbler);
			}
		}

		public void UnregisterTumblersByName(string name)
		{
			lock(Tumblers)
			{
				// ToList snapshots the matches so removing from Tumblers does not break the
				// enumeration; every tumbler with that name is disposed and removed.
				foreach (var tumblerToClose in Tumblers.Where(t => Equals(t.Name, name)).ToList())
				{
                    OverriddenHostnameTumblerNames.Remove(tumblerToClose.Name);
                    tumblerToClose.Dispose();
					Tumblers.Remove(tumblerToClose);
				}
			}			
		}

		public ITumbler GetTumblerByName(string name)
		{
			lock(Tumblers)
			{
				return Tumblers.Where(tumbler => Equals(tumbler.Name, name)).FirstOrDefault();
			}
		}

		public ITumbler GetTumblerFor(Uri address)
		{
			lock(Tumblers)
			{
				// The first match in registration order wins; a tumbler also matches when the
				// address, rewritten with that tumbler's override hostname, can be tumbled.
				return Tumblers.Where(tumbler => tumbler.CanTumble(address) ||
                ((OverriddenHostnameTumblerNames.ContainsKey(tumbler.Name) &&
                tumbler.CanTumble(address.ChangeHostnameRightParts(OverriddenHostnameTumblerNames[tumbler.Name])))))
                    .FirstOrDefault();
			}
		}

		public void PauseTumbling()
		{
			lock(Tumblers)
			{
				Tumblers.ToList().ForEach(delegate (ITumbler tumbler) { tumbler.Paused = true; });
			}
		}

		public void ResumeTumbling()
		{
			lock(Tumblers)
			{
				Tumblers.ToList().ForEach(delegate (ITumbler tumbler) { tumbler.Paused = false; });
			}
		}

		public async Task TryRequestAsync(Uri request, Func<Uri, Task> operation)
		{
			
			if(request == null || operation == null)
			{
				// Names whichever argument is null, checking request first.
				throw new ArgumentNullException(request == null ? nameof(request) : nameof(operation));
			}
			ITumbler tumbler = GetTumblerFor(request);
			if(tumbler == null)
				throw new InvalidOperationException("No registered tumbler for given URI");
			// Scheme, path and query come from the request; host, port and fragment come from the
			// last successful result.
			Uri updatedRequest = UpdateUri(request, tumbler.LastSuccessfulResult);
			try
			{
				await operation(updatedRequest).ConfigureAwait(false);
			}
			catch(WebException webEx) when(ShouldTumbleOn(webEx))
			{
				// Tumbles when there is no last result or it is still the base of the failed URI,
				// so a request built against an older host does not trigger a second tumble.
				if(tumbler.LastSuccessfulResult?.IsBaseOf(updatedRequest) != false)
					TumbleAsync(tumbler);
				throw;
			}
		}

		public async Task<T> TryRequestAsyncTask<T>(Uri request, Func<Uri, Task<T>> operation)
		{
			if(request == null || operation == null)
			{
				throw new ArgumentNullException(request == null ? nameof(request) : nameof(operation));
			}
			ITumbler tumbler = GetTumblerFor(request);
			if(tumbler == null)
				throw new InvalidOperationException("No registered tumbler for given URI");
			Uri updatedRequest = UpdateUri(request, tumbler.LastSuccessfulResult);
			try
			{
				return await operation(updatedRequest).ConfigureAwait(false);
			}
			catch(WebException webEx) when(ShouldTumbleOn(webEx))
			{
				if(tumbler.LastSuccessfulResult?.IsBaseOf(updatedRequest) != false)
					TumbleAsync(tumbler);
				throw;
			}
		}

		private async Task TumbleAsync(ITumbler tumbler)
		{
			// The event fires only when TumbleTaskAsync returns a non-null result.
			if(await tumbler.TumbleTaskAsync() != null)
				TumblerTumbled?.Invoke(tumbler);
		}

		private bool ShouldTumbleOn(WebException webEx)
		{
			
			// Example: Timeout gives true, ProtocolError with 404 gives true, 403 gives false, and
			// any other status such as NameResolutionFailure gives false.
			if(webEx.Status == WebExceptionStatus.ConnectFailure || webEx.Status == WebExceptionStatus.SecureChannelFailure || webEx.Status == WebExceptionStatus.Timeout)
				return true;
			if(webEx.Status == WebExceptionStatus.ProtocolError && webEx.Response is HttpWebResponse)
			{
				var response = webEx.Response as HttpWebResponse;
                return response.StatusCode != HttpStatusCode.Forbidden && response.StatusCode != HttpStatusCode.OK;
			}
			return false;
		}

		private Uri UpdateUri(Uri original, Uri replacedBy)
		{
			UriBuilder originalBuilder = new UriBuilder(original);
			UriBuilder replacedByBuilder = new UriBuilder(replacedBy);

			string replacedFragment = replacedByBuilder.Fragment;
			// Fragment and host are overwritten only when non-empty, otherwise the request's own
			// values stay.
			if (!string.IsNullOrEmpty(replacedFragment))
				originalBuilder.Fragment = replacedFragment;
			string replacedHostname = replacedByBuilder.Host;
			if (!string.IsNullOrEmpty(replacedHostname))
				originalBuilder.Host = replacedHostname;

			if (!replacedBy.IsDefaultPort)
				originalBuilder.Port = replacedByBuilder.Port;

			return originalBuilder.Uri;
		}
	}
}
