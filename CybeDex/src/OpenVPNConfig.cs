/*
 * Holds one OpenVPN connection's port and transport settings, keeps every selected port inside the
 * AllowedPorts ranges, and raises PropertyChanged when values change. Manual and automatic modes
 * each keep their own selected port, and SelectedPort reads or writes whichever one
 * AutomaticPortSelection names. In automatic mode, RandomizeAutomaticPort picks random ports while
 * avoiding those recorded in a history queue. ResizeHistoryQueue recomputes that queue's capacity
 * whenever the allowed ranges change. Saving is left to a delegate set by the owner, which
 * SaveChanges invokes.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CybeDex
{
  using System.Collections.Concurrent;
  using System.Runtime.Serialization;
  using Catel.IoC;
  using Log;
  using CybeDex.Classes;
  using CybeDex.Enums;

  [Serializable]
  [DataContract]
  [KnownType(typeof(PortMultiRange))]
  [KnownType(typeof(Transport))]
  [KnownType(typeof(OpenVPNConfig.SaveConfigDelegate))]
  [KnownType(typeof(TriedPortQueue))]
  public class OpenVPNConfig : INotifyPropertyChanged
  {
    /// <summary>
    /// Upper bound on how many previously tried automatic ports the history may hold.
    /// </summary>
    private const int MAX_MEMORY = 20;

    /// <summary>
    /// Set through SetSaveDelegate; while it is null, SaveChanges does nothing.
    /// </summary>
    private SaveConfigDelegate saveDelegate;

    /// <summary>
    /// Shared by all instances, for warnings about ports outside the allowed ranges and about null
    /// states the methods guard against.
    /// </summary>
    protected static Log.ILogger Logger = Log.FileLogger.Instance;

    public delegate void SaveConfigDelegate(OpenVPNConfig config);

    public OpenVPNConfig()
    {
      this.AutomaticPortHistory = new TriedPortQueue();
      // The AllowedPorts setter sizes the history and subscribes to range changes.
      this.AllowedPorts = new PortMultiRange();
    }

    public bool HasSaveDelegate()
    {
      return this.saveDelegate != null;
    }

    public void SetSaveDelegate(SaveConfigDelegate value)
    {
      this.saveDelegate = value;
    }

    /// <summary>
    /// Declared before the ports, so it is written and read before them: each port's setter
    /// checks the port against it.
    /// </summary>
    [DataMember]
    public PortMultiRange AllowedPorts
    {
      get
      {
        return this._AllowedPorts;
      }

      set
      {
        // Unsubscribing from the previous ranges stops a collection this config no longer uses
        // from resizing its history.
        if (this._AllowedPorts != null)
        {
          this._AllowedPorts.Ranges.CollectionChanged -= this.Ranges_CollectionChanged;
        }

        this._AllowedPorts = value;

        if (value != null)
        {
          value.Ranges.CollectionChanged += this.Ranges_CollectionChanged;
          this.ResizeHistoryQueue();
        }
      }
    }

    private PortMultiRange _AllowedPorts;

    [DataMember]
    public int SelectedPort
    {
      get
      {
        // Reading is not free of side effects: when the stored port for the current mode lies
        // outside the allowed ranges, the clamped value is written back through the setter, which
        // stores it and raises PropertyChanged.
        var selectedPort = this.AutomaticPortSelection ? this.SelectedAutomaticPort : this.SelectedManualPort;
        var constrainedPort = this.constrainPort(selectedPort);

        if (selectedPort != constrainedPort)
        {
          this.SelectedPort = constrainedPort;
        }

        return constrainedPort;
      }

      set
      {
        if (!this.AllowedPorts.Contains(value))
        {
          Logger.Log(Log.AlertLevels.Warning, "Selected port {0} must be an allowed port", value);
          value = this.constrainPort(value);
        }

        // The mode is read at the moment of the write, so AutomaticPortSelection has to be set
        // before SelectedPort for the value to land in the intended port.
        if (this.AutomaticPortSelection)
        {
          this.SelectedAutomaticPort = value;
        }
        else
        {
          this.SelectedManualPort = value;
        }

        this.OnPropertyChanged("SelectedPort");
      }
    }

    [DataMember]
    public bool AutomaticPortSelection
    {
      get
      {
        return this._automaticPortSelection;
      }

      set
      {
        this._automaticPortSelection = value;
        this.OnPropertyChanged("AutomaticPortSelection");
      }
    }

    [DataMember]
    public Transport TransportProtocol
    {
      get
      {
        return this._TransportProtocol;
      }

      set
      {
        this._TransportProtocol = value;
        this.OnPropertyChanged("TransportProtocol");
      }
    }

    [IgnoreDataMember]
    public int AnalyticsPort
    {
      get
      {
        var analyticsPort = 0;
        // Reports 0 while automatic selection is on and its port has not been marked as working;
        // in manual mode the selected port is always reported.
        if (!this.AutomaticPortSelection || this.AutomaticPortWorked)
        {
          analyticsPort = this.SelectedPort;
        }

        return analyticsPort;
      }
    }
    private bool _automaticPortSelection;
    private Transport _TransportProtocol;

    [DataMember]
    public int SelectedManualPort
    {
      get
      {
        return this._SelectedManualPort;
      }
      set
      {
        // Out-of-range values are logged and clamped rather than rejected, so the stored port is
        // always one that AllowedPorts contains.
        if (!this.AllowedPorts.Contains(value))
        {
          Logger.Log(Log.AlertLevels.Warning, "SelectedManualPort {0} must be an allowed port", value);
          value = this.constrainPort(value);
        }

        this._SelectedManualPort = value;
        this.OnPropertyChanged("SelectedManualPort");
      }
    }

    [DataMember]
    public int SelectedAutomaticPort
    {
      get
      {
        return this._SelectedAutomaticPort;
      }
      set
      {
        if (!this.AllowedPorts.Contains(value))
        {
          Logger.Log(Log.AlertLevels.Warning, "SelectedAutomaticPort {0} must be an allowed port", value);
          value = this.constrainPort(value);
        }

        this._SelectedAutomaticPort = value;
        this.OnPropertyChanged("SelectedAutomaticPort");
      }
    }

    [DataMember]
    public string Server
    {
      get
      {
        return this._Server;
      }
      set
      {
        // Only a change from one non-null server to another clears AutomaticPortWorked, so the
        // first assignment keeps the stored flag; no PropertyChanged is raised for Server.
        if (this._Server != value)
        {
          if (this._Server != null)
          {
            this.AutomaticPortWorked = false;
          }
          this._Server = value;
        }
      }
    }

    [DataMember]
    public bool AutomaticPortWorked
    {
      get
      {
        return this._automaticPortWorked;
      }

      set
      {
        this._automaticPortWorked = value;
        this.OnPropertyChanged("AutomaticPortWorked");
      }
    }

    [IgnoreDataMember]
    public TriedPortQueue AutomaticPortHistory
    {
      get
      {
        // Excluded from serialization; this lazy getter supplies an empty queue whenever the field
        // is null, so callers never receive null.
        if (this._AutomaticPortHistory == null)
        {
          this._AutomaticPortHistory = new TriedPortQueue();
        }

        return this._AutomaticPortHistory;
      }

      set
      {
        this._AutomaticPortHistory = value;
      }
    }

    private int _SelectedManualPort;
    private int _SelectedAutomaticPort;
    private string _Server;
    private bool _automaticPortWorked;
    private TriedPortQueue _AutomaticPortHistory;

    [IgnoreDataMember]
    private System.Random rand
    {
      get
      {
        // Created on first use and then reused, so successive picks come from one random sequence.
        if (this._rand == null)
        {
          this._rand = new System.Random();
        }

        return this._rand;
      }

      set
      {
        this._rand = value;
      }
    }

    private System.Random _rand;

    private void Ranges_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      // Adding, removing or resetting a range can change the port count, so the history capacity
      // is recomputed on every change.
      this.ResizeHistoryQueue();
    }

    private void ResizeHistoryQueue()
    {
      if (this.AutomaticPortHistory == null || this.AllowedPorts == null)
      {
        Logger.Log(Log.AlertLevels.Warning, "ResizeHistoryQueue called while AutomaticPortHistory or AllowedPorts is null, this should not be possible");
        return;
      }

      // For example, 10 allowed ports give a capacity of 8, while 100 allowed ports give
      // MAX_MEMORY, which is 20.
      var allowedPortCount = this.AllowedPorts.GetPortCount();

      // The 2 is arbitrary.  The problem is that with MAX_MEMORY=20, if there were only 21 possible ports, we would
      // have to exit the do-while loop in RandomizeAutomaticPort() because everything would always be on the 
      // "Don't pick port already in the history" list.  So, having the maximum always be 2 less than the number of allowed ports
      // insures that won't happen.
      this.AutomaticPortHistory.Capacity = allowedPortCount - 2 < MAX_MEMORY ? allowedPortCount - 2 : MAX_MEMORY;
    }

    /// <summary>
    /// Returns the port unchanged when it is allowed. Otherwise it returns the nearest end of the
    /// whole allowed set, or First() when the port falls in a gap between ranges. With ranges
    /// 443–443 and 1194–1194, 2000 gives 1194, 80 gives 443, and 800 gives whichever port First()
    /// yields.
    /// </summary>
    private int constrainPort(int port)
    {
      if (this.AllowedPorts.Contains(port))
      {
        return port;
      }

      if (port > this.AllowedPorts.Maximum())
      {
        return this.AllowedPorts.Maximum();        
      }
      else if (port < this.AllowedPorts.Minimum())
      {
        return this.AllowedPorts.Minimum();
      }

      return this.AllowedPorts.First();
    }

    internal void RandomizeAutomaticPort()
    {
      if (this.AutomaticPortHistory == null || this.AllowedPorts == null || this.rand == null)
      {
        if (this.AutomaticPortHistory == null)
        {
          Logger.Log(Log.AlertLevels.Warning, "RandomizeAutomaticPort called while AutomaticPortHistory is null, this should not be possible");
        }

        if (this.AllowedPorts == null)
        {
          Logger.Log(Log.AlertLevels.Warning, "RandomizeAutomaticPort called while AllowedPorts is null, this should not be possible");
        }

        if (this.rand == null)
        {
          Logger.Log(Log.AlertLevels.Warning, "RandomizeAutomaticPort called while rand is null, this should not be possible");
        }

        return;
      }

      // The current port goes into the history first, so the loop below cannot pick it again.
      this.AutomaticPortHistory.Enqueue(this.SelectedAutomaticPort);

      int randomPort;
      // Draws a random index into the allowed ports and retries until the port found there is not
      // in the history. The loop ends only because the history holds fewer ports than are allowed.
      do
      {
        randomPort = this.AllowedPorts[this.rand.Next(0, this.AllowedPorts.GetPortCount())];
      }
      while (this.AutomaticPortHistory.Contains(randomPort));

      // Assigned through the setter, which raises PropertyChanged for SelectedAutomaticPort.
      this.SelectedAutomaticPort = randomPort;
    }

    internal void SaveChanges()
    {
      if (this.saveDelegate != null)
      {
        this.saveDelegate(this);
      }
    }


    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      // Copying the handler to a local keeps the null check and the call on the same delegate,
      // even if a subscriber leaves in between.
      var handler = this.PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
