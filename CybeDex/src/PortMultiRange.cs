using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;

namespace CybeDex
{
    /// <summary>
    /// One inclusive span of ports.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PortRange
    {
        [DataMember]
        public int MinPort { get; set; }

        [DataMember]
        public int MaxPort { get; set; }

        public int Count => MaxPort - MinPort + 1;

        public override string ToString()
        {
            return MinPort == MaxPort ? MinPort.ToString() : $"{MinPort}-{MaxPort}";
        }
    }

    /// <summary>
    /// The allowed ports as a list of ranges, read as one sequence of ports in range order. With
    /// no ranges it holds no port, and its bounds and first port read as 0.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PortMultiRange
    {
        [DataMember]
        public ObservableCollection<PortRange> Ranges { get; private set; } = new ObservableCollection<PortRange>();

        public void Clear()
        {
            Ranges.Clear();
        }

        public bool Contains(int port)
        {
            return Ranges.Any(range => range.MinPort <= port && port <= range.MaxPort);
        }

        public int Minimum()
        {
            return Ranges.Count == 0 ? 0 : Ranges.Min(range => range.MinPort);
        }

        public int Maximum()
        {
            return Ranges.Count == 0 ? 0 : Ranges.Max(range => range.MaxPort);
        }

        public int First()
        {
            return Ranges.Count == 0 ? 0 : Ranges[0].MinPort;
        }

        public int GetPortCount()
        {
            return Ranges.Sum(range => range.Count);
        }

        /// <summary>
        /// The index-th port counting through the ranges in order.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">The index is not below GetPortCount().</exception>
        public int this[int index]
        {
            get
            {
                var rest = index;
                foreach (var range in Ranges)
                {
                    if (rest >= 0 && rest < range.Count)
                    {
                        return range.MinPort + rest;
                    }

                    rest -= range.Count;
                }

                throw new ArgumentOutOfRangeException(nameof(index), index, "Not an index of the allowed ports.");
            }
        }

        public override string ToString()
        {
            return string.Join(", ", Ranges);
        }
    }
}
