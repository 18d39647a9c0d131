using Microsoft.EntityFrameworkCore;

namespace Talrenia.TelerikReporting.Data;

public static class DbSetExtensions
{
	/// <summary>Returns a new, untracked entity of the set's type; the caller adds it.</summary>
	public static T New<T>(this DbSet<T> set)
		where T : class, new()
	{
		return new T();
	}
}
