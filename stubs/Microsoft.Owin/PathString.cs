// Replacement for Katana's Microsoft.Owin.PathString: a request path that starts with '/'.
using System;

namespace Microsoft.Owin
{
    public struct PathString : IEquatable<PathString>
    {
        public PathString(string value)
        {
            if (!string.IsNullOrEmpty(value) && value[0] != '/')
            {
                throw new ArgumentException("The path must start with '/'", nameof(value));
            }
            Value = value;
        }

        public string Value { get; }

        public bool HasValue => !string.IsNullOrEmpty(Value);

        public bool Equals(PathString other) => string.Equals(Value ?? "", other.Value ?? "", StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object obj) => obj is PathString other && Equals(other);

        public override int GetHashCode() => (Value ?? "").ToUpperInvariant().GetHashCode();

        public static bool operator ==(PathString left, PathString right) => left.Equals(right);

        public static bool operator !=(PathString left, PathString right) => !left.Equals(right);

        /// <summary>
        /// This stub returns the raw value, whereas Katana's PathString.ToString returns the
        /// escaped ToUriComponent form.
        /// </summary>
        public override string ToString() => Value ?? "";
    }
}
