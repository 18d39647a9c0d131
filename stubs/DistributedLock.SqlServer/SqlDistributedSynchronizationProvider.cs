/*
 * Stand-in for the SQL Server lock provider of the DistributedLock.SqlServer package. That package
 * is not served here and no SQL Server runs on these machines, so each lock is handed on to the
 * served PostgreSQL provider with the same connection string: a PostgreSQL connection string
 * gives real, cross-process advisory locks.
 */
using Medallion.Threading.Postgres;

namespace Medallion.Threading.SqlServer;

public sealed class SqlDistributedSynchronizationProvider : IDistributedLockProvider
{
	private readonly IDistributedLockProvider inner;

	public SqlDistributedSynchronizationProvider(string connectionString)
	{
		inner = new PostgresDistributedSynchronizationProvider(connectionString);
	}

	public IDistributedLock CreateLock(string name) => inner.CreateLock(name);
}
