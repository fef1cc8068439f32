/*
 * Maps each value of an enum type to the attributes of a chosen type declared on its named
 * constant, in a sorted dictionary. It also looks up an enum value's description text, reflecting
 * over each enum type only once and caching the result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace OBNELIN.SPICE3.Mvvm.Extensions;

public static class EnumExt
{
	public static SortedDictionary<object, T[]> GetAttributes<T>(this Type enumType)
		where T : Attribute
	{
		if (!enumType.IsEnum)
		{
			throw new ArgumentException($"{enumType} must be an enum type.", nameof(enumType));
		}

		var attribsByMember = new SortedDictionary<object, T[]>();

		var enumMembers = enumType.GetMembers(BindingFlags.Static | BindingFlags.Public)
			.ToDictionary(mi => mi.Name);

		foreach (var value in Enum.GetValues(enumType))
		{
			var name = value.ToString();

			if (enumMembers.TryGetValue(name, out var member))
			{
				var attribsForMember = member.GetCustomAttributes(typeof(T), false).Cast<T>().ToArray();
				// Values whose constant carries none of these attributes are left out, so callers
				// must expect missing keys.
				if (attribsForMember is { Length: > 0 })
				{
					attribsByMember.Add(value, attribsForMember);
				}
			}
		}

		return attribsByMember;
	}
	private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<object, string>> EnumDescriptionCache =
		new ConcurrentDictionary<Type, IReadOnlyDictionary<object, string>>();
	/// <summary>
	/// Null when the value has no description; with several, the first one found is used.
	/// </summary>
	public static string GetDescription<T>(this T value) where T : Enum =>
		EnumDescriptionCache
			.GetOrAdd(typeof(T),
				t => GetAttributes<DescriptionAttribute>(t)
					.ToDictionary(kvp => kvp.Key, kvp => kvp.Value[0].Description))
			.TryGetValue(value, out var description)
		? description
		: null;
}
