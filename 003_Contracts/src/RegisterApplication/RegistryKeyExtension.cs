/*
 * Extends RegistryKey with a read of a value as an unsigned integer.
 */
namespace Microsoft.Win32
{
    public static class RegistryKeyExtension
    {
        public static uint? GetValueInt(this RegistryKey registryKey, string key)
        {
            uint? result = null;
            string stringVal = registryKey?.GetValue(key)?.ToString();
            // A missing key, an empty value, or a negative or non-numeric value all yield null
            // rather than throwing.
            if (!string.IsNullOrWhiteSpace(stringVal) && uint.TryParse(stringVal, out uint intVal))
            {
                result = intVal;
            }

            return result;
        }
    }
}
