// Stand-in for Dawn's NamespacedKey / NamespacedKey<T> / INamespaced (Dawn modding library replacement): "namespace:key" identifiers.
using System;

namespace Dawn
{
    public interface INamespaced
    {
        NamespacedKey Key { get; }
    }

    public interface INamespaced<T> : INamespaced where T : INamespaced<T>
    {
        NamespacedKey<T> TypedKey { get; }
    }

    /// <summary>An identifier made of a namespace and a key, written "namespace:key".</summary>
    public class NamespacedKey : IEquatable<NamespacedKey>
    {
        protected NamespacedKey(string @namespace, string key)
        {
            if (string.IsNullOrEmpty(@namespace))
            {
                throw new ArgumentException("A namespaced key needs a namespace.", nameof(@namespace));
            }
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("A namespaced key needs a key.", nameof(key));
            }
            Namespace = @namespace;
            Key = key;
        }

        public string Namespace { get; }
        public string Key { get; }

        public static NamespacedKey From(string @namespace, string key) => new NamespacedKey(@namespace, key);

        /// <summary>Parses "namespace:key".</summary>
        public static NamespacedKey Parse(string text)
        {
            if (!TryParse(text, out NamespacedKey key))
            {
                throw new FormatException($"'{text}' is not a namespaced key (namespace:key).");
            }
            return key;
        }

        public static bool TryParse(string text, out NamespacedKey key)
        {
            key = null;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            int colon = text.IndexOf(':');
            if (colon <= 0 || colon == text.Length - 1)
            {
                return false;
            }
            key = new NamespacedKey(text.Substring(0, colon), text.Substring(colon + 1));
            return true;
        }

        public bool Equals(NamespacedKey other)
        {
            return other is not null
                && string.Equals(Namespace, other.Namespace, StringComparison.Ordinal)
                && string.Equals(Key, other.Key, StringComparison.Ordinal);
        }

        public override bool Equals(object obj) => obj is NamespacedKey other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Namespace, Key);

        public override string ToString() => Namespace + ":" + Key;
    }

    /// <summary>A namespaced key that names a thing of type <typeparamref name="T"/>.</summary>
    public sealed class NamespacedKey<T> : NamespacedKey where T : INamespaced
    {
        private NamespacedKey(string @namespace, string key) : base(@namespace, key)
        {
        }

        public static new NamespacedKey<T> From(string @namespace, string key) => new NamespacedKey<T>(@namespace, key);

        public static new NamespacedKey<T> Parse(string text)
        {
            NamespacedKey plain = NamespacedKey.Parse(text);
            return new NamespacedKey<T>(plain.Namespace, plain.Key);
        }

        /// <summary>The same namespace and key, as a key of another kind.</summary>
        public NamespacedKey<TOther> AsTyped<TOther>() where TOther : INamespaced => NamespacedKey<TOther>.From(Namespace, Key);
    }
}
