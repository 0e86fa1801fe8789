/*
 * Wraps JavaScriptSerializer with fixed length and depth limits, and adds accessors that tolerate
 * null and missing keys in the loosely typed dictionaries and arrays it returns. Files hashes
 * files, writes text by swapping in a temporary file, builds time-ordered unique stamps and short
 * hashed ids, and reads the end of a file that may still be open for writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace IxdaDor
{
    public static class Json
    {
        /// <summary>
        /// Every call builds a fresh serializer, so Write, Read and callers share no state. Text is
        /// capped at 64 MiB and nesting at depth 128.
        /// </summary>
        public static JavaScriptSerializer Serializer()
        {
            return new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024, RecursionLimit = 128 };
        }

        public static string Write(object value) { return Serializer().Serialize(value); }
        public static T Read<T>(string text) { return Serializer().Deserialize<T>(text); }

        /// <summary>
        /// Returns null for anything that is not a JSON object, such as an array, string or null,
        /// so callers can chain it with ?? or a null check.
        /// </summary>
        public static Dictionary<string, object> Object(object value)
        {
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// A null object and an absent key both give null, so a JSON null value cannot be told
        /// apart from a missing key.
        /// </summary>
        public static object Get(Dictionary<string, object> obj, string key)
        {
            object value;
            return obj != null && obj.TryGetValue(key, out value) ? value : null;
        }

        public static string Text(Dictionary<string, object> obj, string key)
        {
            return Convert.ToString(Get(obj, key), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The fallback is used only when the value is missing or null. A non-numeric string throws
        /// from Convert, and a fractional number is rounded rather than rejected.
        /// </summary>
        public static int Int(Dictionary<string, object> obj, string key, int fallback)
        {
            object value = Get(obj, key);
            return value == null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// JSON arrays from this serializer arrive as object[]. Anything else, including null or an
        /// object, becomes an empty array, so a missing list reads as an empty one.
        /// </summary>
        public static object[] Array(object value)
        {
            if (value is object[]) return (object[])value;
            if (value is ArrayList) return ((ArrayList)value).ToArray();
            return new object[0];
        }
    }

    public static class Files
    {
        /// <summary>
        /// Returns the SHA-256 of the file content as 64 lowercase hex characters.
        /// </summary>
        public static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The path must include a directory part, because GetDirectoryName of a bare file name is
        /// empty and CreateDirectory rejects it. The text goes to a uniquely named sibling file
        /// first and is then swapped in, so readers see either the old content or the complete new
        /// content.
        /// </summary>
        public static void Atomic(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            // File.Replace requires the target to exist, hence Move on the first write. A null
            // backup name means the old content is not kept.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Gives UTC date and time to the millisecond, plus six hex characters of a new GUID.
        /// Lexical order follows time order, and two stamps made in the same millisecond still
        /// almost surely differ.
        /// </summary>
        public static string Stamp()
        {
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" +
                Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// Uses the first 24 uppercase hex characters (96 bits) of the SHA-256 of the UTF-8 text,
        /// so any input yields a fixed-length id made only of hex digits.
        /// </summary>
        public static string SafeId(string value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").Substring(0, 24);
        }

        /// <summary>
        /// A missing file gives "". FileShare.ReadWrite allows reading while another process still
        /// writes the file.
        /// </summary>
        public static string Tail(string path)
        {
            if (!File.Exists(path)) return "";
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                long max = 48000;
                // Only the last 48000 bytes are read. Because the seek counts bytes, it can land
                // inside a multi-byte UTF-8 character, and the first decoded character may then be
                // a replacement character.
                if (stream.Length > max) stream.Seek(-max, SeekOrigin.End);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8)) return reader.ReadToEnd();
            }
        }
    }
}
