/*
 * Holds an immutable snapshot of a system alert: an id, text, link and health status. It can be
 * built from an IVpnSystemAlert, from separate values, or by a serialization formatter. It
 * compares and hashes by value over all four fields, so two snapshots of the same alert compare
 * equal. GetObjectData and the private serialization constructor share the key names "Id", "Text",
 * "Link" and "Status", and these must stay matched.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security.Permissions;
using WelleRo;
using WelleRo.Utilities;
using CybeDex.Enums;
using CybeDex.Interfaces;

namespace CybeDex.Structs
{
    [Serializable]
    [DataContract]
    public struct SystemAlertInfo : IEquatable<SystemAlertInfo>, ISerializable
    {
        [DataMember]
        public int Id { get; }

        [DataMember]
        public string Text { get; }

        [DataMember]
        public string Link { get; }

        [DataMember]
        public HealthStatus Status { get; }

        /// <summary>
        /// A null alert yields Id 0, null Text and Link, and the default status, which compares
        /// equal to default(SystemAlertInfo).
        /// </summary>
        public SystemAlertInfo(IVpnSystemAlert systemAlert)
        {
            Id = systemAlert?.Id ?? 0;
            Text = systemAlert?.Text;
            Link = systemAlert?.Link;
            Status = systemAlert?.Status ?? default(HealthStatus);
        }

        /// <summary>
        /// The last argument is accepted but stored nowhere, so it never affects equality or
        /// serialization.
        /// </summary>
        public SystemAlertInfo(int id,
                               string text,
                               string link,
                               HealthStatus status,
                               [SuppressMessage("ReSharper", "UnusedParameter.Local")] bool dismissed)
        {
            Id = id;
            Text = text;
            Link = link;
            Status = status;
        }

        /// <exception cref="ArgumentNullException"><paramref name="info" /> is <see langword="null" />.</exception>
        /// <exception cref="SerializationException">The associated properties could not be found.</exception>
        private SystemAlertInfo(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            Id = info.GetInt32("Id");
            Text = info.GetValueOrNull<string>("Text");
            Link = info.GetValueOrNull<string>("Link");
            Status = info.GetValueStruct<HealthStatus>("Status");
        }

        /// <exception cref="ArgumentNullException"><paramref name="info" /> is <see langword="null" />.</exception>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            info.AddValueIfNotNull("Id", Id);
            info.AddValueIfNotNull("Text", Text);
            info.AddValueIfNotNull("Link", Link);
            info.AddValueIfNotNull("Status", Status);
        }

        #region Equality members

        public static bool operator ==(SystemAlertInfo left, SystemAlertInfo right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SystemAlertInfo left, SystemAlertInfo right)
        {
            return !left.Equals(right);
        }

        /// <summary>
        /// string.Equals is ordinal and null-aware, so a null Text differs from an empty one.
        /// </summary>
        public bool Equals(SystemAlertInfo other)
        {
            return Id.Equals(other.Id) &&
                   string.Equals(Text, other.Text) &&
                   string.Equals(Link, other.Link) &&
                   Equals(Status, other.Status);
        }

        /// <summary>
        /// A null argument, or a box of any other type, fails the type test and returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is SystemAlertInfo)
            {
                var systemAlertInfo = (SystemAlertInfo)obj;
                return Equals(systemAlertInfo);
            }
            return false;
        }

        /// <summary>
        /// Null and empty strings both hash to 0. This stays consistent with Equals, because equal
        /// values still get equal hashes. unchecked lets the multiplications wrap on overflow
        /// rather than throw.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hashCode = Id.GetHashCode();
                hashCode = (hashCode * 397) ^ (!String.IsNullOrEmpty(Text) ? Text.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (!String.IsNullOrEmpty(Link) ? Link.GetHashCode() : 0);
                // For example, Id 1 with null Text and Link gives 397, then 157609, then 62570773,
                // and that value is XORed with the status hash.
                hashCode = (hashCode * 397) ^ (Status.GetHashCode());
                return hashCode;
            }
        }

        #endregion

        public override string ToString()
        {
            return $"[{nameof(Id)}:{Id}, {nameof(Status)}:{Status}, {nameof(Text)}:{Text}, {nameof(Link)}:{Link}]";
        }
    }
}
