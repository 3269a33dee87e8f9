/*
 * Keeps an ordered list of interchangeable domains and the one that last worked. TumbleTaskAsync
 * runs TumbleAsync through a SingletonTask. TumbleAsync walks the list from the domain after the
 * current one, and AnswersAsync probes each domain's test path. The first domain that answers
 * becomes LastSuccessfulResult. Pausing or disposing stops the walk between probes, and disposing
 * also aborts a probe in flight.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using WelleRo.Threading;

namespace WelleRo.Networking.Tumbling
{
	/// <summary>
	/// Tumbles through its domains in list order, starting after the current one, and takes the
	/// first whose test path answers with a success status.
	/// </summary>
	public class Tumbler : ITumbler
	{
		private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(10);

		private readonly List<Uri> _domains;
		private readonly Uri _relativeTestPath;
		private readonly SingletonTask<Uri> _tumbleTask;
		private readonly CancellationTokenSource _disposeCts = new CancellationTokenSource();
		/// <summary>
		/// Volatile, so a value set on another thread is seen by a loop that is already running.
		/// </summary>
		private volatile bool _paused;

		public Tumbler(List<Uri> domains, Uri relativeTestPath, string name, Uri initialDomain)
		{
			_domains = domains ?? throw new ArgumentNullException(nameof(domains));
			_relativeTestPath = relativeTestPath ?? throw new ArgumentNullException(nameof(relativeTestPath));
			LastSuccessfulResult = initialDomain ?? throw new ArgumentNullException(nameof(initialDomain));
			Name = name;
			// Concurrent failures share one pass over the domains.
			_tumbleTask = new SingletonTask<Uri>(TumbleAsync);
		}

		public string Name { get; }

		public bool Paused
		{
			set { _paused = value; }
		}

		/// <summary>
		/// Changes only when a probe succeeds, so a failed tumble leaves the old domain in place.
		/// </summary>
		public Uri LastSuccessfulResult { get; private set; }

		public bool CanTumble(Uri address)
		{
			// Only absolute addresses count, because SameServer compares scheme and server; a null
			// or relative address gives false.
			return address?.IsAbsoluteUri == true && _domains.Exists(domain => SameServer(domain, address));
		}

		public Task<Uri> TumbleTaskAsync()
		{
			return _tumbleTask.Execute();
		}

		public void Dispose()
		{
			_disposeCts.Cancel();
		}

		private async Task<Uri> TumbleAsync()
		{
			var current = _domains.FindIndex(domain => SameServer(domain, LastSuccessfulResult));
			// With the current domain not in the list, every domain is tried from the first.
			for (var step = 1; step <= _domains.Count && !_paused && !_disposeCts.IsCancellationRequested; step++)
			{
				// The index wraps around: with three domains and current 1, steps 1 to 3 give 2,
				// 0, 1. With current -1 they give 0, 1, 2.
				var domain = _domains[(current + step) % _domains.Count];
				if (SameServer(domain, LastSuccessfulResult))
					continue;

				if (await AnswersAsync(domain).ConfigureAwait(false))
				{
					LastSuccessfulResult = domain;
					return domain;
				}
			}

			return null;
		}

		private async Task<bool> AnswersAsync(Uri domain)
		{
			var request = WebRequest.CreateHttp(new Uri(domain, _relativeTestPath));
			request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
			request.KeepAlive = false;
			// The linked source fires on dispose or after ProbeTimeout, and either way aborts the
			// request, so the pending response ends in a WebException.
			using (var probeCts = CancellationTokenSource.CreateLinkedTokenSource(_disposeCts.Token))
			using (probeCts.Token.Register(request.Abort))
			{
				probeCts.CancelAfter(ProbeTimeout);
				try
				{
					using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
					{
						return (int)response.StatusCode >= 200 && (int)response.StatusCode < 300;
					}
				}
				catch (WebException)
				{
					return false;
				}
			}
		}

		private static bool SameServer(Uri a, Uri b)
		{
			return Uri.Compare(a, b, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
		}
	}
}
