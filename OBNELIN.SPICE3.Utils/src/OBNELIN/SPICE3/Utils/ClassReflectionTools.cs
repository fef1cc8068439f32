/*
 * Renders an object graph as C#-like initializer text. IterateDataMembers uses reflection to pick
 * instance fields and properties, each paired with a getter delegate. GetClassString walks those
 * members recursively. It turns primitives, strings and decimals into plain text and every other
 * object into a "new TypeName { ... }" block. The nesting depth is passed down so that multi-line
 * blocks indent four spaces per level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace OBNELIN.SPICE3.Utils
{

    internal class ClassReflectionTools
    {
        internal struct DataMember
        {
            internal String Name;
            internal Func<object, object> GetValue;
        }

        internal static IEnumerable<DataMember> IterateDataMembers(Type type)
        {
            // If the type itself carries DataContractAttribute (inherit is false), the property
            // loop keeps only properties marked with DataMemberAttribute; the field loop does not
            // look at this flag.
            bool HasDataContract = type.GetCustomAttribute(typeof(DataContractAttribute), false) != null;


            // iterate fields
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach( var field in fields ) 
            {
                // Non-public fields are fetched too, then kept only if public or internal, so
                // private and protected fields are skipped.
                if(field.Attributes.HasFlag(FieldAttributes.Public) || field.Attributes.HasFlag(FieldAttributes.Assembly) )
                { 
                    yield return new DataMember { Name = field.Name, GetValue = (value) => field.GetValue(value) };
                }
            }

            // iterate properties
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
            foreach( PropertyInfo property in properties )
            {
                if( HasDataContract && property.GetCustomAttribute(typeof(DataMemberAttribute), false) == null )
                    continue;

                // A property is yielded only if it has both a getter and a setter and each is
                // public or internal; get-only properties are skipped.
                if( property.CanRead && (property.GetGetMethod(true).Attributes.HasFlag(MethodAttributes.Public) || property.GetGetMethod(true).Attributes.HasFlag(MethodAttributes.Assembly))) {
                    if(property.CanWrite && (property.GetSetMethod(true).Attributes.HasFlag(MethodAttributes.Public) || property.GetSetMethod(true).Attributes.HasFlag(MethodAttributes.Assembly)))
                    { 
                        yield return new DataMember { Name = property.Name, GetValue = (value) => property.GetValue(value, null) };
                    }
                }
            }
        }

        internal static String GetClassString(object value, int identation = 0)
        {
            if( value==null )
                return "null";

            Type type = value.GetType();

            // Leaf values end the recursion. IFormattable ones such as double use the invariant
            // culture, so 1.5 prints as 1.5 under any locale. Strings are printed without quotes.
            if(type.IsPrimitive || value is string || value is decimal)
            {
                if(value is IFormattable)
                    return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
                return value.ToString();
            }
                
            List<KeyValuePair<string, string>> members = new List<KeyValuePair<string, string>>();

            foreach(var member in IterateDataMembers(type)) {
                members.Add(new KeyValuePair<string, string>(member.Name, GetClassString(member.GetValue(value), identation+1)));
            }

            // Estimates the width of the one-line form: 2 for the braces plus, per member, its
            // name, its value and 4 for " = " and the separator; the "new TypeName" prefix is not
            // counted. Members X = "1" and Y = "2" give 2 + 6 + 6 = 14, under 100, so the result
            // is "new P { X = 1, Y = 2 }".
            int chars_left = 2;
            foreach( KeyValuePair<string, string> pair in members )
                chars_left += pair.Value.Length + pair.Key.Length + 1 + 3;

            bool fitsOneLine = chars_left < 100;

            StringBuilder builder = new StringBuilder();
            builder.Append("new ").Append(type.Name).Append(" {");
            if( fitsOneLine )
                builder.Append(' ');
            else
                builder.Append('\n');

            for(int i=0; i<members.Count;++i) {

                if( !fitsOneLine )
                {
                    builder.Append(' ', identation*4 + 4);
                }

                builder.Append(members[i].Key).Append(" = ").Append(members[i].Value);

                if(i!=members.Count-1)
                    builder.Append(',');

                if( fitsOneLine )
                    builder.Append(' ');
                else
                    builder.Append('\n');
            }

            if( !fitsOneLine )
            {
                builder.Append(' ', identation*4);
            }

            builder.Append('}');

            return builder.ToString();
        }
    }
}
