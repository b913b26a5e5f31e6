/*
 * String, reflection and status helpers for the plugin's other code. Guard's string checks call
 * IsNull and IsNullOrWhiteSpace. The property dumps render any object as name=value text for
 * logging. ResultStatus values are sorted into finished and still pending. The two split methods
 * both cut a string into fixed-size pieces and differ only in how they treat empty input.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Amazon.ZalraLor.Config.Plugins.DomainJoin.Utils;

#endregion

namespace Amazon.ZalraLor.Config.Plugins.DomainJoin.Impl
{
    public static class Extensions
    {
        public static bool IsEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool IsNull(this string value)
        {
            return value == null;
        }

        /// <summary>
        /// Null or all-whitespace input comes back exactly as given, untrimmed; otherwise the value
        /// is trimmed and every colon becomes a dot, so "  a:b:c " gives "a.b.c".
        /// </summary>
        public static string PathName(this string value)
        {
            if (value == null || value.Trim().Length == 0)
            {
                return value;
            }
            return value.Trim().Replace(':', '.');
        }

        /// <summary>
        /// Trim-based test; a string of only spaces, tabs or newlines counts as empty here.
        /// </summary>
        public static bool IsNullOrWhiteSpace(this string value)
        {
            return value == null || value.Trim().Length == 0;
        }

        public static string PropertiesToString(this Object obj)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            // GetProperties returns the public properties of the runtime type; each is read by
            // reflection, and a null value prints as nothing after the '=', e.g. "Name=, Code=3".
            var props = obj.GetType().GetProperties();
            return string.Join(", ", props.Select(p => p.Name + "=" + p.GetValue(obj, null)).ToArray());
        }

        public static string PropertiesToStringPerLine(this Object obj)
        {
            if (obj == null)
            {
                return string.Empty;
            }

            var props = obj.GetType().GetProperties();
            // Properties whose value is null or whose ToString is blank after trimming are left
            // out, and each survivor goes on its own line; a property is read up to three times.
            return string.Join(Environment.NewLine, props.Where(p => p.GetValue(obj, null) != null && !(string.IsNullOrEmpty(p.GetValue(obj, null).ToString().Trim()))).Select(p => p.Name + "=" + p.GetValue(obj, null)).ToArray());
        }

        /// <summary>
        /// Passed, Failed, Cancelled and TimedOut are the finished states; any other value,
        /// NotStarted included, is treated as pending by IsResultStatusPending.
        /// </summary>
        public static bool IsResultStatusComplete(this ResultStatus result)
        {
            switch (result)
            {
                case ResultStatus.Passed:
                case ResultStatus.Failed:
                case ResultStatus.Cancelled:
                case ResultStatus.TimedOut:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsResultStatusPending(this ResultStatus result)
        {
            return !result.IsResultStatusComplete();
        }

        /// <summary>
        /// Because this is an iterator, both argument checks run only when enumeration starts, not
        /// at the call. Unlike SplitInParts, an empty string throws here.
        /// </summary>
        public static IEnumerable<string> SplitBy(this string str, int chunkLength)
        {
            if (String.IsNullOrEmpty(str)) throw new ArgumentException();
            if (chunkLength < 1) throw new ArgumentException();

            for (int i = 0; i < str.Length; i += chunkLength)
            {
                // Shortening chunkLength can happen only on the last pass, since i + chunkLength
                // then equals the length and the loop ends; "abcdefg" with 3 yields "abc", "def",
                // "g".
                if (chunkLength + i > str.Length)
                    chunkLength = str.Length - i;

                yield return str.Substring(i, chunkLength);
            }
        }

        public static string ToIso8601String(this DateTime dto)
        {
            // 'Z' is written as a literal and the value is not converted, so the caller must pass
            // a UTC time for the suffix to hold.
            return dto.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffZ");
        }

        /// <summary>
        /// Extracts fixed length pieces of the given string. Last part message could be less than the specified parameter.
        /// Empty or null strings will return no pieces.
        /// </summary>
        /// <param name="s">string to split (can be empty )</param>
        /// <param name="partLength">the size of  pieces</param>
        /// <returns>collection of size at most partLength</returns>
        public static IEnumerable<string> SplitInParts(this string s, int partLength)
        {
            if (s == null)
                throw new ArgumentNullException("s");
            if (partLength <= 0)
                throw new ArgumentException("Part length has to be positive.", "partLength");

            // An empty string yields no parts, and Math.Min trims the last part, so "abcde" with 2
            // gives "ab", "cd", "e".
            for (var i = 0; i < s.Length; i += partLength)
                yield return s.Substring(i, Math.Min(partLength, s.Length - i));

        }
    }
}
