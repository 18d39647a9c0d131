/*
 * Stand-in for the REST service's cache storage contract: keyed strings, bytes and sets of
 * strings, and locks on keys. The service keeps its clients, instances and documents in it.
 */
namespace Telerik.Reporting.Cache.Interfaces;

public interface IStorage
{
	IDisposable AcquireLock(string key);

	bool Exists(string key);

	string GetString(string key);

	void SetString(string key, string value);

	byte[] GetBytes(string key);

	void SetBytes(string key, byte[] value);

	void Delete(string key);

	bool ExistsInSet(string key, string value);

	long GetCountInSet(string key);

	IEnumerable<string> GetAllMembersInSet(string key);

	void AddInSet(string key, string value);

	bool DeleteInSet(string key, string value);

	void DeleteSet(string key);
}

public interface IStorage2 : IStorage
{
	IDisposable AcquireReadLock(string key);

	void DeleteMasterKey(string key);
}
