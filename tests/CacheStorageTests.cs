/*
 * Checks the IStorage that the host registers for the reporting cache against the host's database.
 * The first test uses one fresh key for string, byte and set operations. The second test checks
 * AcquireLock against a separate SQL Server distributed-lock provider, built on the same
 * DefaultConnection string, which acts as an outside observer of the lock.
 */
using System.Text;
using Medallion.Threading;
using Medallion.Threading.SqlServer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telerik.Reporting.Cache.Interfaces;

namespace Talrenia.TelerikReporting.Tests;

[Collection("host")]
public class CacheStorageTests(HostFixture host)
{
	[Fact]
	public void CacheStorage_KeepsValuesAndSets_UnderARealLock()
	{
		using var scope = host.Services.CreateScope();
		var storage = scope.ServiceProvider.GetRequiredService<IStorage>();
		// A new GUID for each run keeps the key apart from earlier runs and from other tests that
		// share the database.
		var key = $"test:{Guid.NewGuid():N}";

		storage.SetString(key, "text");
		Assert.Equal("text", storage.GetString(key));
		storage.SetBytes(key, [1, 2]);
		Assert.Equal([1, 2], storage.GetBytes(key));
		storage.Delete(key);
		Assert.False(storage.Exists(key));

		storage.AddInSet(key, "a");
		storage.AddInSet(key, "b");
		Assert.True(storage.ExistsInSet(key, "b"));
		// DeleteInSet reports whether the member was present, so removing "a" a second time gives
		// false.
		Assert.True(storage.DeleteInSet(key, "a"));
		Assert.False(storage.DeleteInSet(key, "a"));
		Assert.Equal(["b"], storage.GetAllMembersInSet(key));
		// Removing the last member leaves no key at all, which the Exists check confirms.
		Assert.True(storage.DeleteInSet(key, "b"));
		Assert.False(storage.Exists(key));
	}

	[Fact]
	public void AcquireLock_HoldsADatabaseLock_UntilShortlyAfterRelease()
	{
		using var scope = host.Services.CreateScope();
		var storage = scope.ServiceProvider.GetRequiredService<IStorage>();
		// A second, independent provider sees only the database lock, not anything held in the
		// storage object.
		var other = new SqlDistributedSynchronizationProvider(scope.ServiceProvider.GetRequiredService<IConfiguration>().GetConnectionString("DefaultConnection"));
		var key = $"lock:{Guid.NewGuid():N}";

		Task<IDisposable> second;
		using (storage.AcquireLock(key))
		{
			// While the storage's handle is held, a zero-wait TryAcquireLock from the other
			// provider gives null.
			Assert.Null(other.TryAcquireLock(key));
			second = Task.Run(() => storage.AcquireLock(key));
			// The second AcquireLock has to block, so half a second without completion shows that
			// it waits for the release.
			Assert.False(second.Wait(500));
		}

		// Once the first handle is disposed, the waiting call must get the lock within five
		// seconds.
		Assert.True(second.Wait(5000));
		second.Result.Dispose();
		// Just after the second handle is disposed, the lock is still taken for an outside caller,
		// but waiting up to 20 seconds gets it.
		Assert.Null(other.TryAcquireLock(key));
		using var handle = other.TryAcquireLock(key, TimeSpan.FromSeconds(20));
		Assert.NotNull(handle);
	}
}
