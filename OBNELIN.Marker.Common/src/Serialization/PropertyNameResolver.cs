using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace OBNELIN.Marker.Common.Serialization
{
    /// <summary>
    /// Gives the names of the properties that a lambda lists, such as
    /// f => new object[] { f.A, f.B }, so that code names members without strings.
    /// </summary>
    public class PropertyNameResolver
    {
        public IEnumerable<string> GetPropertyNames<T>(Expression<Func<T, object[]>> properties)
        {
            var array = (NewArrayExpression)properties.Body;
            return array.Expressions.Select(e => ((MemberExpression)(e is UnaryExpression u ? u.Operand : e)).Member.Name).ToList();
        }
    }

    public static class PropertyNameSetExtensions
    {
        /// <summary>Lets a collection initializer of a name set take a list of names.</summary>
        public static void Add(this HashSet<string> set, IEnumerable<string> names) => set.UnionWith(names);
    }
}
