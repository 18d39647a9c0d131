using System.Collections;
using System.Globalization;

namespace Talrenia.Common.Helpers;

public static class ObjectExtensions
{
	/// <summary>Reads a public instance property by name, e.g. InstanceId of an anonymous result.</summary>
	public static T ReflectionGetValue<T>(this object obj, string propertyName)
	{
		return (T)obj.GetType().GetProperty(propertyName).GetValue(obj);
	}

	/// <summary>
	/// Converts a value to a type, as Convert.ChangeType does with the invariant culture. Null
	/// stays null, a Nullable&lt;T&gt; target converts to T, and a value already of the type is
	/// returned as it is. A single value for a generic list type, e.g. List&lt;int&gt;, becomes a
	/// new list of that type holding the value converted to the list's element type.
	/// </summary>
	public static object ChangeType(this object value, Type conversionType)
	{
		if (value == null)
		{
			return null;
		}

		var targetType = Nullable.GetUnderlyingType(conversionType) ?? conversionType;
		if (targetType.IsGenericType && typeof(IList).IsAssignableFrom(targetType) && value is not IList)
		{
			var list = (IList)Activator.CreateInstance(targetType);
			list.Add(value.ChangeType(targetType.GenericTypeArguments[0]));
			return list;
		}

		return targetType.IsInstanceOfType(value) ? value : Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);
	}
}
