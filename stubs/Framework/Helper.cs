// Replaces the agent framework's Torritix.Client.Framework.Helper argument checks.
using System;

namespace Torritix.Client.Framework.Helper
{
    /// <summary>
    /// Argument checks.
    /// </summary>
    public static class ValidationUtils
    {
        /// <summary>
        /// Throws <see cref="ArgumentNullException"/> when the value is null.
        /// </summary>
        public static void ThrowIfArgumentNull(object value, string name, string message = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name, message ?? $"{name} must not be null");
            }
        }

        /// <summary>
        /// Throws <see cref="ArgumentException"/> when the string is null or empty.
        /// </summary>
        public static void ThrowIfNullOrEmptyString(string value, string name, string message = null)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentException(message ?? $"{name} must not be null or empty", name);
            }
        }
    }
}
