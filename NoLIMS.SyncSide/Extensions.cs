/*
 * Small extension helpers for moving values between database nulls, plain strings, enums and
 * nested exceptions.
 */
using System;

namespace NoLIMS.SyncSide
{
    public static class Extensions
    {
        /// <summary>
        /// Lower-cases the input and maps the listed codes to Male, Female, Unknown or empty; any
        /// other value comes back unchanged in its original case, e.g. 'M' gives 'Male' and 'X'
        /// gives 'X'. A null input throws at ToLower.
        /// </summary>
        public static string ConvertSLSexToGender(this string sex)
        {
            var s = sex.ToLower();
            switch (s)
            {
                case "gaweca":
                    return "Male";
                case "weca":
                    return "Female";
                case "f":
                    return "Female";
                case "m":
                    return "Male";
                //no sex
                case "u":
                    return "Unknown";
                case "":
                    return "";
            }
            return sex; //if all fails
        }

        public static object DbNullToNull(this object obj)
        {
            if (obj == null || obj is DBNull)
                return null;
            return obj;
        }

        public static string ToStringFromObject(this object obj)
        {
            if (obj == null) return "";
            var x = obj.ToString().Trim();
            // An empty JSON array printed as text counts as empty, so '[]' yields ''.
            if (x == "[]")
                return "";
            return x;
        }

        public static object NullToDbNull(this object obj)
        {
            return obj ?? DBNull.Value;
        }

        public static bool IsDbNull(this Object obj)
        {
            return obj is DBNull;
        }

        /// <summary>
        /// Example: a null int? with no default gives 0; with defaultValue 5 it gives 5.
        /// </summary>
        public static T DefaultIfNull<T>(this T? obj, T defaultValue = default(T)) where T : struct
        {
            return obj.HasValue ? obj.Value : defaultValue;
        }

        public static string EnumToString(this Enum obj)
        {
            return Enum.GetName(obj.GetType(), obj);
        }

        /// <summary>
        /// Follows InnerException links to the deepest one; with no inner exception it returns ex
        /// itself.
        /// </summary>
        public static Exception GetInnerException(this Exception ex)
        {
            var newEx = ex;
            while (newEx.InnerException != null)
                newEx = newEx.InnerException;
            return newEx;
        }
    }
}
