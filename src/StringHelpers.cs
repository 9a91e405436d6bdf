using System.Linq;

namespace System {
    public static class StringHelpers {
        /// <summary>
        /// True when the text starts with a lower-case letter and holds only letters and digits.
        /// </summary>
        public static bool IsCamelCase(string text) {
            return !string.IsNullOrEmpty(text) && char.IsLower(text[0]) && text.All(char.IsLetterOrDigit);
        }
    }
}
