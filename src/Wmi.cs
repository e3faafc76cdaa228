/*
 * Runs WQL queries through System.Management and turns the returned objects' properties into
 * trimmed text, numbers, rounded integers and dates. Query loads every result into a list before
 * returning it. First and the typed readers build on Query and on the private Value helper, which
 * gives null for a null object or a property lookup that throws. FirstText, ToInteger and
 * CollapseWhitespace are string helpers for choosing and cleaning the values these reads produce.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text.RegularExpressions;

namespace PcCheck
{
    // Plain WMI reads. Any failure (no such namespace or class, no WMI at all) reads as
    // "nothing there", so callers fall through to their next source.
    public static class Wmi
    {
        public static List<ManagementBaseObject> Query(string wql)
        {
            // Queries without an explicit scope use the standard root\cimv2 namespace.
            return Query(@"root\cimv2", wql);
        }

        public static List<ManagementBaseObject> Query(string scope, string wql)
        {
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, wql))
                {
                    foreach (ManagementBaseObject item in searcher.Get())
                    {
                        result.Add(item);
                    }
                }
            }
            catch (Exception)
            {
                // Clearing drops any objects added before an enumeration failed partway, so a
                // query returns either every result or an empty list.
                result.Clear();
            }
            return result;
        }

        public static ManagementBaseObject First(string wql)
        {
            List<ManagementBaseObject> result = Query(wql);
            // An empty list, whether from no matches or a failed query, gives null.
            return result.Count > 0 ? result[0] : null;
        }

        public static string Text(ManagementBaseObject o, string property)
        {
            object value = Value(o, property);
            // Invariant culture keeps the text of numbers the same on any locale. A value that is
            // empty or only whitespace becomes null on the next line.
            string text = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }

        public static long? Integer(ManagementBaseObject o, string property)
        {
            double? number = Number(o, property);
            // Math.Round defaults to banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
            return number.HasValue ? (long?)Math.Round(number.Value) : null;
        }

        public static double? Number(ManagementBaseObject o, string property)
        {
            object value = Value(o, property);
            if (value == null)
            {
                return null;
            }
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // CIM datetime: yyyymmddHHMMSS.mmmmmm+UUU (minutes from UTC).
        public static DateTime? Date(ManagementBaseObject o, string property)
        {
            string text = Text(o, property);
            DateTime date;
            // Only the first 14 characters are parsed, so the microseconds and the UTC offset are
            // discarded. The result is the wall-clock time as written, with
            // DateTimeKind.Unspecified.
            if (text == null || text.Length < 14 || !DateTime.TryParseExact(text.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return null;
            }
            return date;
        }

        public static string FirstText(params string[] values)
        {
            foreach (string value in values)
            {
                // Whitespace-only values are skipped, but the value returned is not trimmed.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            return null;
        }

        public static long? ToInteger(string text)
        {
            long value;
            // Null is read as empty text and gives null. NumberStyles.Integer allows surrounding
            // whitespace and a leading sign only, so "1,024" and "12.0" both give null.
            return long.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? (long?)value : null;
        }

        public static string CollapseWhitespace(string text)
        {
            // Runs of spaces, tabs or newlines become one space, so "Core \t i5 " becomes "Core
            // i5".
            return text == null ? null : Regex.Replace(text, @"\s+", " ").Trim();
        }

        private static object Value(ManagementBaseObject o, string property)
        {
            if (o == null)
            {
                return null;
            }
            try
            {
                // Naming a property the class does not have throws, and that is reported as null.
                return o[property];
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
