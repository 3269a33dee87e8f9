/*
 * Holds an immutable major.minor(.patch) version number that is built from integers or parsed from
 * dotted text, and that prints, compares, hashes and clones by value. The string constructor
 * splits on '.' and checks each part with ParseComponent. ToString and ToString(int) rebuild the
 * text with AppendPositiveNumber. Both CompareTo overloads order versions field by field, and the
 * relational operators delegate to CompareTo. A Patch of -1 means the version has no patch part,
 * and this value shapes printing, ordering and equality.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace WelleRo.TeltaLix
{
    /// <summary>
    /// Instances never change after construction, so Clone only needs to copy the three field
    /// values into a new object.
    /// </summary>
    [Serializable]
    public sealed class Version3 : ICloneable, IComparable, IComparable<Version3>, IEquatable<Version3>
    {
        private readonly int _Major;
        private readonly int _Minor;
        public int Major { get { return _Major; } }
        public int Minor { get { return _Minor; } }
        public int Patch { get { return _Patch; } }
        /// <summary>
        /// Patch -1 is the marker for a two-part version; every constructor assigns it, so this
        /// initializer only names the default.
        /// </summary>
        private readonly int _Patch = -1;

        // Explicit constructor marked as a JSON deserializer
        [JsonConstructor]
        public Version3(int major, int minor, int patch = -1)
        {
            // Only Major and Minor are checked here; the patch argument is stored as given, so the
            // -1 default yields a two-part version.
            if (major < 0)
                throw new ArgumentOutOfRangeException(nameof(major), "Must be non-negative.");

            if (minor < 0)
                throw new ArgumentOutOfRangeException(nameof(minor), "Must be non-negative.");

            _Major = major;
            _Minor = minor;
            _Patch = patch;
        }

        public Version3(string version)
        {
            if (string.IsNullOrEmpty(version))
                throw new ArgumentNullException(nameof(version));

            // Text like "1.2.3" splits into three parts; "1..2" gives an empty middle part, which
            // ParseComponent then rejects.
            string[] _Components = version.Split(SeparatorsArray);

            if (_Components.Length < 2 || _Components.Length > 4)
                throw new ArgumentException("Version string must have 2, 3, or 4 parts.", nameof(version));

            _Major = ParseComponent(_Components[0], nameof(Major));
            _Minor = ParseComponent(_Components[1], nameof(Minor));
            // Two-part text gets Patch -1, so "1.2" prints back as "1.2" and compares
            // equal to new Version3(1, 2).
            _Patch = (_Components.Length > 2) ? ParseComponent(_Components[2], nameof(Patch)) : -1;
        }

        private static int ParseComponent(string component, string name)
        {
            int _Result;

            // Invariant culture and NumberStyles.Integer allow an optional sign and surrounding
            // whitespace. Any negative result still fails, so "-1" cannot create the no-patch
            // marker from text.
            if (!int.TryParse(component, NumberStyles.Integer, CultureInfo.InvariantCulture, out _Result) || _Result < 0)
                throw new ArgumentOutOfRangeException(name, "Must be a non-negative integer.");

            return _Result;
        }

        public object Clone()
        {
            return new Version3(_Major, _Minor, _Patch);
        }

        public override string ToString()
        {
            // Printing stops at two fields when there is no patch, so new Version3(1, 2) prints
            // "1.2" and new Version3(1, 2, 0) prints "1.2.0".
            if (_Patch == -1)
                return ToString(2);

            return ToString(3);
        }

        public string ToString(int fieldCount)
        {
            switch (fieldCount)
            {
                case 0:
                    return string.Empty;
                case 1:
                    return _Major.ToString();
                case 2:
                    {
                        StringBuilder _StringBuilder = new StringBuilder();
                        AppendPositiveNumber(_Major, _StringBuilder);
                        _StringBuilder.Append('.');
                        AppendPositiveNumber(_Minor, _StringBuilder);
                        return _StringBuilder.ToString();
                    }
                // Any fieldCount other than 0, 1 or 2 lands here. It succeeds only for 3 on a
                // version that has a patch; 4 or a negative count always throws.
                default:
                    if (_Patch == -1)
                        throw new ArgumentException("Argument fieldCount must be between 1 and 3");

                    if (fieldCount == 3)
                    {
                        StringBuilder _StringBuilder = new StringBuilder();
                        AppendPositiveNumber(_Major, _StringBuilder);
                        _StringBuilder.Append('.');
                        AppendPositiveNumber(_Minor, _StringBuilder);
                        _StringBuilder.Append('.');
                        AppendPositiveNumber(_Patch, _StringBuilder);
                        return _StringBuilder.ToString();
                    }

                    throw new ArgumentException("Argument fieldCount must be between 1 and 3");
            }
        }

        private static void AppendPositiveNumber(int num, StringBuilder sb)
        {
            // Each digit comes out least significant first and is inserted at the same starting
            // index, pushing earlier digits right. For 305, the text grows "5", "05", "305". The
            // do-while makes 0 print as "0".
            int _Index = sb.Length;
            do
            {
                int _Digit = (num % 10);
                num /= 10;
                sb.Insert(_Index, (char)('0' + _Digit));
            } while (num > 0);
        }

        public static Version3 Parse(string version)
        {
            return new Version3(version);
        }

        public static bool TryParse(string version, out Version3 result)
        {
            // Every exception the constructor raises for empty text, a wrong part count or a bad
            // number becomes a false result with result set to null.
            try
            {
                result = new Version3(version);
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        public int CompareTo(object version)
        {
            // A null argument ranks below any instance; an object of another type throws rather
            // than being ordered.
            if (version == null)
                return 1;

            Version3 v = version as Version3;
            if (v == null)
                throw new ArgumentException("Argument must be of Version3 type.");

            if (_Major != v._Major)
            {
                if (_Major > v._Major)
                    return 1;
                else
                    return -1;
            }

            if (_Minor != v._Minor)
            {
                if (_Minor > v._Minor)
                    return 1;
                else
                    return -1;
            }

            // Because -1 marks a missing patch, a two-part version sorts before the same version
            // with any patch. For example, "1.2" sorts below "1.2.0", so the two are not equal.
            if (_Patch != v._Patch)
            {
                if (_Patch > v._Patch)
                    return 1;
                else
                    return -1;
            }

            return 0;
        }

        public int CompareTo(Version3 value)
        {
            if (value == null)
                return 1;

            if (_Major != value._Major)
            {
                if (_Major > value._Major)
                    return 1;
                else
                    return -1;
            }

            if (_Minor != value._Minor)
            {
                if (_Minor > value._Minor)
                    return 1;
                else
                    return -1;
            }

            if (_Patch != value._Patch)
            {
                if (_Patch > value._Patch)
                    return 1;
                else
                    return -1;
            }

            return 0;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            Version3 v = obj as Version3;
            if ((object)v == null)
                return false;

            return _Major == v._Major && _Minor == v._Minor && _Patch == v._Patch;
        }

        public bool Equals(Version3 obj)
        {
            if (obj == null)
                return false;

            return _Major == obj._Major && _Minor == obj._Minor && _Patch == obj._Patch;
        }

        public override int GetHashCode()
        {
            // The hash combines the same three fields that Equals compares, so equal versions hash
            // alike; 1.2 and 1.2.0 differ in Patch and are not equal.
            return (_Major, _Minor, _Patch).GetHashCode();
        }

        public static bool operator ==(Version3 a, Version3 b)
        {
            // The reference check makes null == null true before the null test below can return
            // false.
            if (ReferenceEquals(a, b))
                return true;

            if (a is null || b is null)
                return false;

            return a.Major == b.Major && a.Minor == b.Minor && a.Patch == b.Patch;
        }

        public static bool operator !=(Version3 v1, Version3 v2)
        {
            return !(v1 == v2);
        }

        public static bool operator <(Version3 v1, Version3 v2)
        {
            // When v1 is null the conditional call yields a null int?, and the lifted comparison
            // with 0 is then false.
            return v1?.CompareTo(v2) < 0;
        }

        public static bool operator <=(Version3 v1, Version3 v2)
        {
            return v1?.CompareTo(v2) <= 0;
        }

        public static bool operator >(Version3 v1, Version3 v2)
        {
            // Swapping the operands reuses the less-than logic, so greater-than inherits its
            // handling of null operands.
            return v2 < v1;
        }

        public static bool operator >=(Version3 v1, Version3 v2)
        {
            return v2 <= v1;
        }

        /// <summary>
        /// Static initializers run before any instance constructor, so this array is ready when the
        /// string constructor uses it, even though it is declared last.
        /// </summary>
        private static readonly char[] SeparatorsArray = new char[] { '.' };
    }
}
