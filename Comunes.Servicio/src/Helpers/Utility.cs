/*
 * Static helpers for finding the element type of a collection, converting loosely typed arguments
 * from JSON, and comparing objects property by property. Others hash files with retries, look up
 * named values in argument arrays, and handle directory and configuration file chores.
 * JsonDeserialize and GetParam<T> both go through Deserialize, and GetParam<T> first fetches the
 * raw string with the string overload of GetParam. The methods keep no shared state, so they can
 * be called in any order.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace Comunes.Servicio.Helpers
{
    public class Utility
    {
        public static Type GetInnerType(object data)
        {
            // Non-enumerable objects, including null, return null before any type is inspected.
            if (!(data is IEnumerable))
                return null;

            return GetInnerType(data.GetType());
        }

        public static Type GetInnerType(Type modelType)
        {
            if (!typeof(IEnumerable).IsAssignableFrom(modelType))
                return null;

            // Arrays give their element type and generic types their first type argument, so
            // List<int> gives int and Dictionary<string, int> gives string.
            var innerType = modelType.GetElementType() ??
                       modelType.GenericTypeArguments?.FirstOrDefault();
            if (innerType == null)
            {
                var interfaces = modelType.GetInterfaces();
                // Otherwise the first generic interface found is used. GetInterfaces has no set
                // order, so a type with several generic interfaces may give the first argument of
                // any of them.
                foreach (var tp in interfaces)
                {
                    if (tp.IsGenericType)
                    {
                        innerType = tp.GetGenericArguments()[0];
                        break;
                    }

                }
            }

            return innerType;
        }

        public static bool JsonDeserialize<TValue>(object data, out TValue deserialized)
        {
            deserialized = default;

            switch (data)
            {
                // A value already of type TValue is returned as is, so when TValue is string, a
                // string is never parsed as JSON.
                case TValue val:
                    {
                        deserialized = val;
                        return true;
                    }
                case string v when Deserialize<TValue>(v, out deserialized):
                    return true;
                // A key/value pair holding StringValues is parsed from its value converted to a
                // string.
                case KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> v
                    when Deserialize<TValue>((string)v.Value, out deserialized):
                    return true;
                default:
                    return false;
            }
        }

        public static bool Deserialize<TValue>(string json, out TValue result)
        {
            result = default;
            try
            {
                // Null or empty text, invalid JSON and the literal JSON null all give false with
                // result left at default, since exceptions are swallowed.
                if (!string.IsNullOrEmpty(json))
                {
                    var deserialized = JsonSerializer.Deserialize<TValue>(json);
                    if (deserialized != null)
                    {
                        result = deserialized;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        public static bool AreEqual(object first, object second)
        {
            // The same reference, or both null, counts as equal; exactly one null does not.
            if (first == second)
            {
                return true;
            }

            if (first == null && second != null ||
                first != null && second == null)
            {
                return false;
            }

            var firstType = first.GetType();
            var secondType = second.GetType();

            List<PropertyInfo> firstProperties =
                firstType.GetProperties(BindingFlags.Public | BindingFlags.Instance).ToList();
            List<PropertyInfo> secondProperties =
                secondType.GetProperties(BindingFlags.Public | BindingFlags.Instance).ToList();

            if (firstProperties.Count != secondProperties.Count)
                return false;

            // Every PropertyInfo of the first type must also appear among the second type's,
            // matched by PropertyInfo equality and not only by name.
            if (firstProperties.Intersect(secondProperties)?.Count() != firstProperties.Count)
                return false;

            foreach (var firstProperty in firstProperties)
            {
                var secondProperty = secondProperties.FirstOrDefault(x =>
                  x.Name == firstProperty.Name);

                if (secondProperty != null)
                {
                    object firstValue = firstProperty.GetValue(first);
                    object secondValue = secondProperty.GetValue(second);

                    // When both values are collections, they must match in count and in element
                    // order. A property where only one side is a collection falls through to
                    // Equals below.
                    if (firstValue is ICollection firstCollection && secondValue is ICollection secondCollection)
                    {
                        if (firstCollection.Count != secondCollection.Count)
                            return false;

                        List<object> firstList = firstCollection.Cast<object>().ToList();
                        List<object> secondList = secondCollection.Cast<object>().ToList();

                        for (int i = 0; i < firstList.Count; i++)
                        {
                            var item1 = firstList[i];
                            var item2 = secondList[i];

                            if (item1 != null && item1.Equals(item2))
                            {
                                continue;
                            }

                            // Numbers, strings and other plain values that are not Equals differ;
                            // only objects are compared property by property.
                            if (item1 is IConvertible || item2 is IConvertible)
                            {
                                return false;
                            }

                            // Other elements are compared recursively, so two null elements count
                            // as equal.
                            if (!AreEqual(item1, item2))
                            {
                                return false;
                            }
                        }
                        continue;
                    }

                    // This compares references, so two separately boxed 5s go on to Equals, which
                    // finds them equal.
                    if (firstValue != secondValue)
                    {
                        if (firstValue == null || !firstValue.Equals(secondValue))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        //http://stackoverflow.com/questions/2418939/how-to-tell-if-a-given-file-is-in-use
        public static byte[] ComputeHash(string filePath)
        {
            // Up to three attempts are made. Only an IOException with the HResult below is
            // retried, after 2 s and then 4 s; any other IOException, or a failure on the third
            // try, is rethrown.
            int numTries = 1;
            while (numTries < 4)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        using (var s = File.OpenRead(filePath))
                        {
                            // SHA-1 yields a 20-byte digest of the whole file.
                            return System.Security.Cryptography.SHA1.HashData(s);
                        }
                    }
                    else
                    {
                        // A missing file raises FileNotFoundException, an IOException whose
                        // HResult differs from the retried one, so it is rethrown at once.
                        throw new FileNotFoundException();
                    }
                }
                catch (IOException exception)
                {
                    if (numTries == 3 || exception.HResult != -2147024864)
                        throw;

                    Thread.Sleep(TimeSpan.FromSeconds(Math.Pow(2, numTries)));
                }
                numTries++;
            }

            return new byte[20];
        }

        public static string[] GetPlainParams(object[] args)
        {
            // Null or empty args give null, not an empty array.
            if (args != null && args.Any())
            {
                // Only key/value pair items contribute, as their values converted to strings; keys
                // and any other items are dropped.
                return args
                .Where(paramAux =>
                {
                    return paramAux is System.Collections.Generic.KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>;
                })
                .Select(paramAux =>
                {
                    return (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>)paramAux;
                })
                .Select(b => b.Value.ToString()).ToArray();
            }

            return null;
        }

        public static bool GetParam(object[] args, string key, out string value)
        {
            value = null;
            if (args != null && args.Any())
            {
                // Keys are matched case-insensitively by lowercasing both sides, and the first
                // matching pair wins.
                key = key.ToLower();
                var pairs = args
                .Where(paramAux =>
                {
                    if (paramAux is System.Collections.Generic.KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>)
                    {
                        var pair = (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>)paramAux;
                        return pair.Key.ToLower() == key;
                    }

                    return false;
                }
                ).Select(paramAux =>
                {
                    return (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>)paramAux;
                });

                if (!pairs.Any())
                    return false;

                var firstPair = pairs.First();
                if (firstPair.Key != null)
                {
                    // A match whose value converts to null still returns false.
                    value = (string)firstPair.Value;
                    return value != null;
                }
            }

            return false;
        }

        /// <summary>
        /// Get parameter from args...
        /// </summary>
        /// <typeparam name="T">Output type</typeparam>
        /// <param name="args">Parameters</param>
        /// <param name="key">Key</param>
        /// <param name="value">Value searched in parameters</param>
        /// <returns>true if value was found</returns>
        public static bool GetParam<T>(object[] args, string key, out T value)
        {
            value = default;

            // The raw value must be valid JSON for T: "5" becomes the int 5, but a string T needs
            // the value to include its own quotes.
            if (GetParam(args, key, out string json) &&
                Deserialize<T>(json, out value))
            {
                return true;
            }

            return false;
        }

        public static bool CopyDirectory(string sourcePath, string destinationPath, bool overWrite)
        {
            if (!Directory.Exists(sourcePath))
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourcePath);
            }

            // The destination and every source subdirectory, empty ones included, are created
            // before any file is copied, so each File.Copy target folder exists.
            Directory.CreateDirectory(destinationPath);
            foreach (var path in Directory.GetDirectories(sourcePath, "*", System.IO.SearchOption.AllDirectories))
            {
                // Target paths come from replacing sourcePath inside each full path with
                // destinationPath.
                Directory.CreateDirectory(path.Replace(sourcePath, destinationPath));
            }

            foreach (var file in Directory.GetFiles(sourcePath, "*.*", System.IO.SearchOption.AllDirectories))
            {
                // With overWrite false, an existing target file makes File.Copy throw, so the
                // method either returns true or throws.
                File.Copy(file, file.Replace(sourcePath, destinationPath), overWrite);
            }

            return true;
        }

        public static void DeleteDirectoryContent(string pathName)
        {
            // A missing directory is ignored. Otherwise its files and subdirectories are removed
            // recursively while the directory itself remains.
            if (System.IO.Directory.Exists(pathName))
            {
                DirectoryInfo di = new DirectoryInfo(pathName);

                foreach (FileInfo file in di.GetFiles())
                    file.Delete();

                foreach (DirectoryInfo dir in di.GetDirectories())
                    dir.Delete(true);
            }
        }

        public static IConfiguration GetConfiguration(string jsonFile, bool optional = false, bool reloadOnChange = true)
        {
            // An empty name falls back to appsettings.json in the application's base directory.
            if (string.IsNullOrEmpty(jsonFile))
                jsonFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json");

            if (File.Exists(jsonFile))
            {
                var builder = new ConfigurationBuilder();
                builder.AddJsonFile(jsonFile, optional, reloadOnChange);

                return builder.Build();
            }

            // A missing file gives null, so callers must check the result before reading values.
            return null;
        }

        public static void RemoveTempFilesAfterDelay(string path, string searchPattern, TimeSpan delay)
        {
            if (!string.IsNullOrEmpty(path))
            {
                DirectoryInfo di = new DirectoryInfo(path);

                if (di.Exists)
                {
                    // Only the top directory is searched. Example: with a one-hour delay, a
                    // matching file last written 90 minutes ago is deleted and one written 30
                    // minutes ago is kept.
                    var files = di.GetFiles(searchPattern).Where(f => f.LastWriteTimeUtc.Add(delay) < DateTime.UtcNow);

                    foreach (var file in files)
                        file.Delete();
                }
            }
        }
    }
}
