// Stand-in for Dawn.Utils (Dawn modding library replacement): small helpers for names and keys.
using System.Text;

namespace Dawn.Utils
{
    public static class NamespacedKeyUtils
    {
        /// <summary>A display name as key text: lower case, runs of other characters as one underscore ("Boiled One" gives "boiled_one").</summary>
        public static string ToKeyText(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(name.Length);
            bool pendingUnderscore = false;
            foreach (char c in name.Trim())
            {
                if (char.IsLetterOrDigit(c))
                {
                    if (pendingUnderscore && sb.Length > 0)
                    {
                        sb.Append('_');
                    }
                    pendingUnderscore = false;
                    sb.Append(char.ToLowerInvariant(c));
                }
                else
                {
                    pendingUnderscore = true;
                }
            }
            return sb.ToString();
        }
    }
}
