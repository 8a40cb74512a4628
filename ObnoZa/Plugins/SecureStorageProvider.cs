/*
 * Stores plugin key/value pairs per instance in MAUI Preferences. Each preference name is the
 * Base64 SHA-256 hash of a fixed prefix, the instance id and the key, so the raw key text is not
 * used as the name. Values are stored as Base64-encoded UTF-8.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Maui.Storage;

namespace ObnoZa.Plugins
{
    public class SecureStorageProvider
    {
        private const string KeyPrefix = "ObnoZa_PluginInstance_";
        private static readonly HashAlgorithm HashAlgorithm = SHA256.Create();

        public void SetItem(string instanceId, string key, string value)
        {
            var hashedKey = GetHashedKey(instanceId, key);
            var protectedValue = Protect(value);
            Preferences.Set(hashedKey, protectedValue);
        }

        public string GetItem(string instanceId, string key)
        {
            // A missing entry reads as an empty string, which Unprotect returns unchanged.
            return Unprotect(Preferences.Get(GetHashedKey(instanceId, key), ""));
        }

        public void RemoveItem(string instanceId, string key)
        {
            Preferences.Remove(GetHashedKey(instanceId, key));
        }

        private string GetHashedKey(string instanceId, string key)
        {
            // An underscore joins the instance id and the key before hashing: instance "a" and key
            // "b" hash the prefix followed by "a_b".
            return ComputeHash(KeyPrefix + instanceId + "_" + key);
        }

        private static string ComputeHash(string input)
        {
            var bytes = Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(HashAlgorithm.ComputeHash(bytes));
        }

        private static string Protect(string value)
        {
            // Null and empty values pass through unencoded, so an empty value reads back as empty.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        private static string Unprotect(string protectedValue)
        {
            if (string.IsNullOrEmpty(protectedValue))
            {
                return protectedValue;
            }

            // Convert.FromBase64String throws FormatException if the stored text is not valid
            // Base64.
            var bytes = Convert.FromBase64String(protectedValue);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
