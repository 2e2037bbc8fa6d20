/*
 * Answers questions about a property or column type with Nullable<T> unwrapped first, so a
 * nullable type and its plain value type are treated the same. GetActualType is the shared step
 * the other checks build on.
 */
using System;

namespace Weltetia.Common.Utils.Extension
{
    public static class TypeExtensions
    {
        /// <summary>
        /// The type under Nullable, or the type itself.
        /// </summary>
        public static Type GetActualType(this Type type)
        {
            return Nullable.GetUnderlyingType(type) ?? type;
        }

        /// <summary>
        /// Nullable of a value type; a reference type as it is.
        /// </summary>
        public static Type GetNullableType(this Type type)
        {
            return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? typeof(Nullable<>).MakeGenericType(type) : type;
        }

        public static bool IsNumeric(this Type type)
        {
            // Type.GetTypeCode reports an enum by its underlying integer type, so enums count as
            // numeric too. char, bool and DateTime fall through to default.
            switch (Type.GetTypeCode(type.GetActualType()))
            {
                case TypeCode.Byte:
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.UInt16:
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                case TypeCode.Single:
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsFloatingNumeric(this Type type)
        {
            Type actualType = type.GetActualType();
            // decimal is grouped with float and double, so every non-integral numeric type answers
            // true, while int? answers false.
            return actualType == typeof(float) || actualType == typeof(double) || actualType == typeof(decimal);
        }

        public static bool IsDateTime(this Type type)
        {
            return type.GetActualType() == typeof(DateTime);
        }
    }
}
