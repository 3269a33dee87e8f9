/*
 * Queues analytics events and sends them from one background task. The Record methods build a
 * MixPanel event through MixPanelFactory, fill in its properties and add it to a blocking queue,
 * but only while Enabled is true. ProcessThread is started by the constructor and is the only
 * consumer. It takes one event at a time, passes it through a token-bucket Throttle, runs it, and
 * puts it back at the tail if it reports failure. Stop cancels the token source that both the
 * queue adds and the consumer's Take observe.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WelleRo.TeltaLix.Enums;
using Log;
using System.Net;
using Catel.Collections;
using WelleRo.Utilities;
using System.Linq;

namespace WelleRo.TeltaLix
{
  public class Analytics : IAnalytics
  {
    /// <summary>
    /// Project token handed to every MixPanel event; it is not the cancellation token, which
    /// ProcessThread keeps in a local of the same name.
    /// </summary>
    private readonly string token;
    private static readonly ILogger logger = FileLogger.Instance;
    private readonly CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
    /// <summary>
    /// Unbounded first-in first-out queue shared by the Record methods, which add to it, and
    /// ProcessThread, whose Take blocks until an item arrives.
    /// </summary>
    private readonly BlockingCollection<IExecutable> queue = new BlockingCollection<IExecutable>(new ConcurrentQueue<IExecutable>());

    private bool enabled = true;

    /// <summary>
    /// IP and Realm are read in MixPanelFactory when an event is recorded, so each event carries
    /// the values set at that moment rather than at send time.
    /// </summary>
    public IPAddress IP { get; set; }
    public string Realm { get; set; }

    /// <summary>
    /// The consumer task starts here, so events can be recorded straight after construction.
    /// </summary>
    public Analytics(string token, bool enabled)
    {
      this.token = token;
      Enabled = enabled;
      Task.Run(() => ProcessThread(), cancelTokenSource.Token);
    }

    /// <summary>
    /// Checked only when an event is recorded; events already queued are still sent after this is
    /// set to false.
    /// </summary>
    public bool Enabled
    {
      get
      {
        return enabled;
      }

      set
      {
        enabled = value;
      }
    }

    /// <summary>
    /// Cancelling makes the pending Take in ProcessThread throw OperationCanceledException, which
    /// is not caught there, so the consumer task ends.
    /// </summary>
    public void Stop()
    {
      cancelTokenSource.Cancel();
    }

    /// <summary>
    /// Token bucket: it starts full with maxcount tokens, each successful check spends one, and one
    /// token comes back per timeperiod minutes, capped at maxcount.
    /// </summary>
    class Throttle
    {
      // The bucket processe. We don't do anything with the request, just account for it in the buckets
      private int currentTokens;
      private readonly int maxTokens;
      private readonly int minutesPerToken;
      private DateTime lastTimeStamp = DateTime.Now;
      public Throttle(int maxcount, int timeperiod)
      {
        currentTokens = maxTokens = maxcount;
        minutesPerToken = timeperiod;
        lastTimeStamp = DateTime.Now;
      }

      /// <summary>
      /// Returns false without spending anything when the bucket is empty.
      /// </summary>
      public bool check()
      {
        DateTime timestamp = DateTime.Now;
        // Do the replentishing
        if (timestamp > lastTimeStamp.AddMinutes(minutesPerToken))
        {
          // How many additional tokens do we have
          int missingTokens = (int)((timestamp - lastTimeStamp).TotalMinutes / minutesPerToken);
          // Refill happens only once more than minutesPerToken have passed, and only whole periods
          // count because lastTimeStamp then jumps to now. Example with a 3-minute period and an
          // empty bucket: 7.5 minutes after the last refill, 7.5 / 3 truncates to 2 tokens, and
          // the next refill needs another 3 minutes from this call.
          currentTokens = Math.Min(currentTokens + missingTokens, maxTokens);
          lastTimeStamp = timestamp;
        }
        // And our current check can't go through, return false
        if (currentTokens <= 0)
        {
          return false;
        }

        currentTokens--;
        return true;
      }
    }

    /// <summary>
    /// With these numbers the throttle allows a burst of 40 events and then one every 3 minutes. An
    /// event taken while the bucket is empty is logged and discarded, not re-queued.
    /// </summary>
    private void ProcessThread()
    {
      var token = cancelTokenSource.Token;
      // Rate limiter
      var eventThrottle = new Throttle(40, 3);
      while (!token.IsCancellationRequested)
      {
        // Blocks until an event is available or the token is cancelled.
        var r = queue.Take(token);
        if (!eventThrottle.check())
        {
          logger.Log(AlertLevels.Information, "Analytics request dropped due to throttling.");
          continue;
        }

        // Starts true, so an event whose Execute throws is only logged and dropped; only an
        // explicit false result re-queues it.
        bool success = true;
        try
        {
          // .Result blocks this thread until the send completes, which keeps sends strictly one at
          // a time. A faulted task surfaces as AggregateException and is caught below.
          success = r.Execute().Result;
        }
        catch (Exception e)
        {
          logger.Log(AlertLevels.Information, "Execution of Analytics call for {0} failed with exeption {1}", r, e);
        }

        // A re-queued event goes to the tail behind newer events and spends another throttle token
        // when it is retried.
        if (!success)
        {
          // Re-queue for another try
          queue.Add(r, token);
        }

      }
    }

    /// <summary>
    /// Builds an event with the current token, IP and Realm; callers then add their own properties.
    /// </summary>
    private MixPanel MixPanelFactory(string eventName)
    {
      return new MixPanel(eventName, token, IP, Realm);
    }

    /// <summary>
    /// Needs both Enabled and shouldAppearInMixPanel. Caller properties are copied key by key into
    /// the event's own properties, and a null dictionary adds nothing.
    /// </summary>
    public void RecordEvent(VelneLorAnalyticsEvents eventName, Dictionary<string, object> properties = null, bool shouldAppearInMixPanel = true)
    {
      if (Enabled && shouldAppearInMixPanel)
      {
        var mevent = MixPanelFactory(eventName.GetEnumDescription());
        if(properties != null)
          properties.Keys.ToList().ForEach(k => mevent.properties.Add(k, properties[k]));
        queue.Add(mevent, cancelTokenSource.Token);
      }
    }

    /// <summary>
    /// Every Record method follows this pattern: skip when disabled, build an event with a fixed
    /// name, add fixed property keys, then enqueue without waiting for the send.
    /// </summary>
    public void RecordConnecting(string server, string protocol, bool fastestServerUsed, int port, bool portRandomizer)
    {
      if (Enabled)
      {
        var mevent = MixPanelFactory("Connecting");
        mevent.properties.Add("server", server);
        mevent.properties.Add("protocol", protocol);
        mevent.properties.Add("fastest server", fastestServerUsed);
        mevent.properties.Add("port", port);
        mevent.properties.Add("port randomizer", portRandomizer);
        queue.Add(mevent, cancelTokenSource.Token);
      }
    }

    public void RecordConnectSuccess(string server, string protocol, long duration, bool fastestServerUsed, int port, bool portRandomizer)
    {
      if (Enabled)
      {
        var mevent = MixPanelFactory("Connect Success");
        mevent.properties.Add("server", server);
        mevent.properties.Add("protocol", protocol);
        mevent.properties.Add("duration", duration);
        mevent.properties.Add("fastest server", fastestServerUsed);
        mevent.properties.Add("port", port);
        mevent.properties.Add("port randomizer", portRandomizer);
        queue.Add(mevent,cancelTokenSource.Token);
      }
    }

    public void RecordConnectCancel(string server, string protocol, long duration, int port, bool portRandomizer, bool fastestServerUsed)
    {
      if (Enabled)
      {
        var mevent = MixPanelFactory("Connect Cancel");
        mevent.properties.Add("server", server);
        mevent.properties.Add("protocol", protocol);
        mevent.properties.Add("duration", duration);
        mevent.properties.Add("fastest server", fastestServerUsed);
        mevent.properties.Add("port", port);
        mevent.properties.Add("port randomizer", portRandomizer);
        queue.Add(mevent,cancelTokenSource.Token);
      }
    }

    /// <summary>
    /// "failure reason" is always added here, with a null value when no reason is given;
    /// RecordDisconnect instead leaves the key out.
    /// </summary>
    public void RecordConnectFailure(string server, string protocol, long duration, bool fastestServerUsed, int port, bool portRandomizer, string failureReason = null)
    {
      if (Enabled)
      {
        var mevent = MixPanelFactory("Connect Failure");
        mevent.properties.Add("server", server);
        mevent.properties.Add("protocol", protocol);
        mevent.properties.Add("failure reason", failureReason);
        mevent.properties.Add("duration", duration);
        mevent.properties.Add("fastest server", fastestServerUsed);
        mevent.properties.Add("port", port);
        mevent.properties.Add("port randomizer", portRandomizer);
        queue.Add(mevent, cancelTokenSource.Token);
      }
    }

    /// <summary>
    /// Turns the enum cause into its description and delegates to the string overload, so both
    /// overloads produce the same event shape.
    /// </summary>
    public void RecordConnectFailure(string server, string protocol, long duration, VelneLorAnalyticsCauses failureReason, bool fastestServerUsed, int port, bool portRandomizer)
    {
      RecordConnectFailure(server, protocol, duration, fastestServerUsed, port, portRandomizer, failureReason.GetEnumDescription());
    }

    public void RecordDisconnect(string server, string protocol, long duration, VelneLorAnalyticsCauses? failureReason, bool fastestServerUsed, int port, bool portRandomizer)
    {
      if (Enabled)
      {
        var mevent = MixPanelFactory("Disconnect");
        mevent.properties.Add("server", server);
        mevent.properties.Add("protocol", protocol);
        mevent.properties.Add("duration", duration);
        mevent.properties.Add("fastest server", fastestServerUsed);
        mevent.properties.Add("port", port);
        mevent.properties.Add("port randomizer", portRandomizer);

        // Disconnect events have a "failure reason" key only when a cause is supplied.
        if (failureReason != null)
          mevent.properties.Add("failure reason", failureReason.GetEnumDescription());
        queue.Add(mevent, cancelTokenSource.Token);
      }
    }

    public void RecordAction(VelneLorAnalyticsActivities activity, VelneLorAnalyticsCauses cause)
    {
      if (Enabled)
      {
        var mevent = MixPanelFactory("Action");
        mevent.properties.Add("activity", activity.GetEnumDescription());
        mevent.properties.Add("cause", cause.GetEnumDescription());

        queue.Add(mevent, cancelTokenSource.Token);
      }
    }

  }
}
