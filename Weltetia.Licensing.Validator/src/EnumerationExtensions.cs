/*
 * Extension helpers for flag enums that test, set and clear bits and list or name the flags a
 * value contains. All bit work boxes and unboxes through int, so they only work for enums whose
 * underlying type is int. Has and Is turn any failure into false, while Add and Remove rethrow it
 * as ArgumentException. GetAllItems builds on Has, and ToString joins the names of such a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Weltetia.Licensing.Validator
{
    /// <summary>
    /// Class used to check enumeration values.
    /// </summary>
    public static class EnumerationExtensions
    {
        /// <summary>
        /// Extension method to check enum values.  
        /// 
        /// Checks a single flag, no iteration
        /// </summary>
        /// <typeparam name="T">enum type</typeparam>
        /// <param name="type">enum value</param>
        /// <param name="value">param to check</param>
        /// <returns>true or false</returns>
        public static Boolean Has<T>(this Enum type, T value)
        {
            try
            {
                // True when every bit of value is set in type: 6 (binary 110) has 2 but not 1, and
                // a zero value is always reported as present.
                return (((int)(object)type & (int)(object)value) == (int)(object)value);
            }
            catch
            {
                // Unboxing a non-int enum, such as one based on long, throws InvalidCastException,
                // which lands here.
                return false;
            }
        }

        /// <summary>
        /// Extension method to check enum values.
        /// 
        /// Checks a single flag, no iteration
        /// </summary>
        /// <typeparam name="T">enum type</typeparam>
        /// <param name="type">enum value</param>
        /// <param name="value">param to check</param>
        /// <returns>true or false</returns>
        public static Boolean Is<T>(this Enum type, T value)
        {
            try
            {
                // Exact equality of the int values, unlike Has, which accepts extra bits.
                return (int)(object)type == (int)(object)value;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Extension method to add enum flags to an existing enum type.
        /// 
        /// Single flag, no iteration.
        /// </summary>
        /// <typeparam name="T">enum type</typeparam>
        /// <param name="type">param</param>
        /// <param name="value">enum value to append</param>
        /// <returns>enum object</returns>
        public static T Add<T>(this Enum type, T value)
        {
            try
            {
                // Bitwise OR boxed back to T, for example 4 | 1 = 5.
                return (T)(object)((int)(object)type | (int)(object)value);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(
                    string.Format(
                        "Could not append value from enumerated type '{0}'.",
                        typeof(T).Name
                        ), ex);
            }
        }

        /// <summary>
        /// Extension method to remove enum flags to an existing enum type.
        /// 
        /// Single flag, no iteration.
        /// </summary>
        /// <typeparam name="T">enum type</typeparam>
        /// <param name="type">param</param>
        /// <param name="value">enum value to remove</param>
        /// <returns>enum object</returns>
        public static T Remove<T>(this Enum type, T value)
        {
            try
            {
                // Clears the bits of value, for example 7 & ~2 = 5; removing an absent flag leaves
                // type unchanged.
                return (T)(object)((int)(object)type & ~(int)(object)value);
            }
            catch (Exception ex)
            {
                throw new ArgumentException(
                    string.Format(
                        "Could not remove value from enumerated type '{0}'.",
                        typeof(T).Name
                        ), ex);
            }
        }

        /// <summary>
        /// Extension method to get all flags(items) from an enum
        /// </summary>
        /// <typeparam name="T">enum type</typeparam>
        /// <param name="type">param used for method context</param>
        /// <returns>IEnumeration object containing all flags from an enum</returns>
        public static IEnumerable<T> GetAllItems<T>(this Enum type)
        {
            // Deferred, so nothing runs until the result is enumerated. Yields every defined
            // member of T whose bits are all in type, including any zero-valued member.
            foreach (T value in Enum.GetValues(typeof(T)))
                if (type.Has(value))
                    yield return value;
        }

        /// <summary>
        /// Converter method - useful for breaking down flag based enums.
        /// </summary>
        /// <typeparam name="TEnum"></typeparam>
        /// <param name="source"></param>
        /// <param name="separator"></param>
        /// <returns></returns>
        public static string ToString<TEnum>(this IEnumerable<TEnum> source, string separator)
        where TEnum : struct
        {
            // The struct constraint cannot require an enum, so the check happens at run time.
            if (!typeof(TEnum).IsEnum)
            {
                throw new InvalidOperationException("TEnum must be an enumeration type. ");
            }

            if (source == null || separator == null)
            {
                throw new ArgumentNullException();
            }

            // Undefined values, such as combined flags with no named member, are dropped rather
            // than printed as numbers; ToArray runs the query at once.
            var values = source.Where(e => Enum.IsDefined(typeof(TEnum), e))
                .Select(n => Enum.GetName(typeof(TEnum), n))
                .ToArray();

            // An empty source gives an empty string.
            return string.Join(separator, values);
        }
    }
}
