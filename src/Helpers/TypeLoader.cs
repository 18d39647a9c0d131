/*
 * Finds the types of the loaded assemblies that carry a given attribute.
 */
using System.Reflection;

namespace Talrenia.Common.Helpers;

public record TypeWithAttribute(Type Type, IEnumerable<Attribute> Attributes);

public class TypeLoader
{
	public static TypeLoader Instance { get; } = new TypeLoader();

	/// <summary>Scans the assemblies loaded at the time of the call, so types loaded later are found too.</summary>
	public IEnumerable<TypeWithAttribute> FindTypesWithAttribute<T>()
		where T : Attribute
	{
		return AppDomain.CurrentDomain.GetAssemblies()
			.Where(a => !a.IsDynamic)
			.SelectMany(LoadableTypes)
			.Select(t => new TypeWithAttribute(t, t.GetCustomAttributes<T>(true).ToList()))
			.Where(t => t.Attributes.Any())
			.ToList();
	}

	private static IEnumerable<Type> LoadableTypes(Assembly assembly)
	{
		try
		{
			return assembly.GetTypes();
		}
		catch (ReflectionTypeLoadException e)
		{
			return e.Types.Where(t => t != null);
		}
	}
}
