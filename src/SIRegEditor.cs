/*
 * Reads one registry value as text by full key path. When the key itself is missing, GetValue
 * yields null and the default is returned.
 */
using Microsoft.Win32;

namespace WelviFen
{
    public static class SIRegEditor
    {
        public static string GetRegistryKey(string key, string valueName, string defaultValue)
        {
            object value = Registry.GetValue(key, valueName, defaultValue);

            return value == null ? defaultValue : value.ToString();
        }
    }
}
