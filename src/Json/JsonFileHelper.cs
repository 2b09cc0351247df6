/*
 * Writes objects to JSON files and reads them back with Newtonsoft.Json, logging failures through
 * one shared logger and rethrowing only when throwException is set. An empty or null path always
 * throws ArgumentNullException, whatever throwException says. Reading returns null instead of
 * throwing for a missing or empty file, and for a read or parse error that is not rethrown.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Logger;
using System;
using System.IO;

namespace Resto.Front.Api.ZenbeNo.Json
{
    internal static class JsonFileHelper
    {
        /// <summary>
        /// Shared by every method here, so all entries carry the same source name.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(JsonFileHelper));

        /// <summary>
        /// Each failure is logged before the rethrow check, so an error is recorded even when it is
        /// passed on to the caller.
        /// </summary>
        public static void SerilizeToFile(string filePath, object data, bool log = false, bool throwException = false)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            string json = null;

            try
            {
                json = JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                _logger.SignedError($"Error on serilize data for save in file '{filePath}'", ex);

                if (throwException)
                    throw;
            }

            try
            {
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                _logger.SignedError($"Error on write serilized data '{json}' to file '{filePath}'", ex);

                if (throwException)
                    throw;
            }

            if (log)
                _logger.SignedInfo($"Data '{json}' saved to file '{filePath}'");
        }

        /// <summary>
        /// Serializes with the given settings (indented on request) and writes the file; errors are
        /// logged, and rethrown when throwException is set.
        /// </summary>
        public static void SerilizeToFile(string filePath, object data, bool indent, JsonSerializerSettings settings = null, bool throwException = false)
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            try
            {
                // SerializeObject runs before WriteAllText is called, so a serialization error
                // never touches the file and lands in the same catch as a write error.
                File.WriteAllText(filePath, JsonConvert.SerializeObject(data, indent ? Formatting.Indented : Formatting.None, settings));
            }
            catch (Exception ex)
            {
                _logger.Error($"Error on save serilized data to file '{filePath}'", ex);

                if (throwException)
                    throw;
            }
        }

        /// <summary>
        /// Unlike the object overload above, this one rethrows before logging, so an error passed
        /// to the caller is not logged here.
        /// </summary>
        public static void SerilizeToFile<T>(string filePath, T data, bool log = false, bool throwException = false) where T : class
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            string json = null;

            try
            {
                json = JsonConvert.SerializeObject(data);
            }
            catch (Exception ex)
            {
                if (throwException)
                    throw;

                _logger.SignedError($"Error on serilize data for save in file '{filePath}'", ex);
            }

            try
            {
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                if (throwException)
                    throw;

                _logger.SignedError($"Error on write serilized data '{json}' to file '{filePath}'", ex);
            }

            if (log)
                _logger.SignedInfo($"Data '{json}' saved to file '{filePath}'");
        }

        /// <summary>
        /// A missing file returns null without any exception, even when throwException is set.
        /// </summary>
        public static T DeserilizeFromFile<T>(string filePath, bool throwException = false) where T : class
        {
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentNullException(nameof(filePath));

            if (!File.Exists(filePath))
                return null;

            string json = null;

            try
            {
                json = File.ReadAllText(filePath);
            }
            catch (Exception ex)
            {
                if (throwException)
                    throw;

                _logger.SignedError($"Error on read data from file '{filePath}'", ex);
            }

            // Catches both an empty file and a read error that was only logged, which leaves json
            // null.
            if (string.IsNullOrEmpty(json))
                return null;

            T result = null;

            try
            {
                result = JsonConvert.DeserializeObject<T>(json);
            }
            catch (Exception ex)
            {
                if (throwException)
                    throw;

                _logger.SignedError($"Error on deserialize data from file '{filePath}'", ex);
            }

            // Null when deserialization failed without a rethrow, and also when the file holds the
            // JSON literal null.
            return result;
        }
    }
}
