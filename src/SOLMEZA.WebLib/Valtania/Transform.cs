/*
 * Converts loosely typed values, such as database fields that may be DBNull, to a requested type T
 * by branching on typeof(T). EnumAsString is a JSON converter that writes enums by name. Failed is
 * thrown only by the final fallback cast.
 */
using System;
using Newtonsoft.Json;

namespace Valtania
{
    public class Transform
    {
        [CoverageExclude]
        public class Failed: Exception
        {
            public Failed( string message, Exception inner ):base(message, inner){}
        }

        public class EnumAsString : JsonConverter
        {
            /// <summary>
            /// The direct base type is Enum only for enum types; ReadJson throws, so this converter
            /// can only write.
            /// </summary>
            public override bool CanConvert( Type objectType ) { return objectType.BaseType == typeof(Enum); }
            public override object ReadJson( JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) { throw new Exception( "Not implemented" ); }
            public override void WriteJson( JsonWriter writer, object value, JsonSerializer serializer ) { writer.WriteValue( value.ToString() ); }
        }

        public static T To<T>(object val)
        {
            // DBNull becomes null first, so every branch below treats a database null the same way
            // as a C# null.
            if (val == System.DBNull.Value)
            {
                val = null;
            }            
            
            if ( typeof(T) == typeof(object) )
            {
                return (T)val;
            }
            else if ( typeof(T) == typeof(string) )
            {
                // Convert.ToString turns null into an empty string, so a missing value never
                // yields a null string.
                return (T)(object)(System.Convert.ToString(val));
            }
            else if (typeof(T) == typeof(uint))
            {
                // Convert's numeric methods turn null into 0, parse strings and throw their own
                // overflow or format exceptions, which are not wrapped in Failed.
                return (T)(object)(System.Convert.ToUInt32(val));
            }
            else if (typeof(T) == typeof(int))
            {
                return (T)(object)(System.Convert.ToInt32(val));
            }
            else if (typeof(T) == typeof(long))
            {
                return (T)(object)(System.Convert.ToInt64(val));
            }
            else if (typeof(T) == typeof(byte))
            {
                return (T)(object)(System.Convert.ToByte(val));
            }
            else if (typeof(T) == typeof(float))
            {
                return (T)(object)(System.Convert.ToSingle(val));
            }
            else if (typeof(T) == typeof(double))
            {
                return (T)(object)(System.Convert.ToDouble(val));
            }
            else if (typeof(T) == typeof(bool))
            {
                if (val == null)
                {
                    return (T)(object)(false);
                }
                Type objType = val.GetType();
                if (objType == typeof(bool))
                {
                    return (T)(object)(bool)(val);
                }
                // For example, "Yes" becomes "yes" and gives true; "off" or "" gives false; "True"
                // matches neither list and goes to Convert.ToBoolean, giving true; an int 2 gives
                // "2" and then true; "maybe" throws FormatException.
                string strVal = System.Convert.ToString(val).ToLowerInvariant( );
                bool trurz = (strVal == "yes" || strVal == "y" || strVal == "1" || strVal == "on" || strVal == "t");
                if ( !trurz )
                {
                    bool falz = (strVal == "no" || strVal == "n" || strVal == "0" || strVal == "off" || strVal == "f" || strVal == "");
                    trurz = (!falz && System.Convert.ToBoolean(val));
                }
                return (T)(object)(trurz);
            }
            else if (typeof(T) == typeof(System.DateTime))
            {
                if (val == null)
                {
                    return (T)(object)(System.DateTime.MinValue);
                }
                // A long is read as ticks, so 0L gives DateTime.MinValue; any other value goes to
                // Convert.ToDateTime.
                System.DateTime retval = (val.GetType() == typeof(long)) ? new System.DateTime((long)(val)) : System.Convert.ToDateTime(val);
                return (T)(object)retval;
            }
            else if (typeof(T) == typeof(System.Nullable<System.DateTime>))
            {
                if (val == null)
                {
                    // Unlike the plain DateTime branch, a missing value stays null here instead of
                    // becoming MinValue.
                    return (T)(object)null;
                }
                return (T)(object)(To<System.DateTime>(val));
            }
            else if (typeof(T) == typeof(System.Guid))
            {
                // Any value other than null is passed through its string form, so a Guid value is
                // formatted and then parsed again.
                System.Guid retval = (val == null) ? System.Guid.Empty : new System.Guid(System.Convert.ToString(val));
                return (T)(object)retval;
            }
            else if (typeof(T) == typeof(System.Nullable<System.Guid>))
            {
                if (val == null)
                {
                    return (T)(object)null;
                }
                return (T)(object)(To<System.Guid>(val));
            }
            else if (typeof(T).BaseType == typeof(System.Enum))
            {
                if (val == null)
                {
                    // A missing value becomes the enum's zero value.
                    return default(T);
                }
                if (val.GetType() == typeof(string))
                {
                    // Enum.Parse matches by member name and throws for an unknown name.
                    return (T)(Enum.Parse(typeof(T), (string)val));
                }
                object enumVal = null;
                Type enumType = Enum.GetUnderlyingType(typeof(T));
                // Unsigned underlying types go through UInt64, so large values such as
                // UInt64.MaxValue are not run through a signed conversion; every other type, byte
                // included, goes through Int64.
                if (enumType == typeof(UInt16) || enumType == typeof(UInt32) || enumType == typeof(UInt64))
                {
                    enumVal = System.Convert.ToUInt64(val);
                }
                else
                {
                    enumVal = System.Convert.ToInt64(val);
                }
                return (T)(Enum.ToObject(typeof(T), enumVal));
            }
            else
            {
                try
                {
                    // Only unboxing and reference casts can succeed here, and any failure,
                    // including a null cast to a value type, is reported as Failed with both type
                    // names.
                    return (T) val;
                }
                catch ( Exception e )
                {
                    throw new Failed(String.Format("I don't know how to convert from {0} to {1}", val == null ? "null" : val.GetType().ToString(), typeof(T)), e);
                }
            }
        }
    }
}
