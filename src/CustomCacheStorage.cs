/*
 * Provides the reporting cache storage on top of IDistributedCache, keeping plain values as bytes
 * or strings and each set as a JSON-serialized HashSet<string> stored under its key. Methods that
 * change a set take AcquireLock(key), read the bytes, deserialize, change the set and write it
 * back while the lock is held. AcquireLock pairs a per-process SemaphoreSlim with a distributed
 * lock handle that DelayedDisposable keeps for five seconds after release. A later request for the
 * same key inside that window reuses the handle instead of acquiring a new distributed lock. Read
 * locks are the same exclusive lock.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System;
using Microsoft.Extensions.Caching.Distributed;
using Medallion.Threading;
using Microsoft.AspNetCore.Hosting;

namespace Talrenia.TelerikReporting
{
    public class CustomCacheStorage : Telerik.Reporting.Cache.Interfaces.IStorage2
    {
        private readonly IDistributedCache distributedCache;
        private readonly IDistributedLockProvider distributedLockProvider;

        public CustomCacheStorage(IDistributedCache distributedCache, IDistributedLockProvider distributedLockProvider)
        {
            this.distributedCache = distributedCache;
            this.distributedLockProvider = distributedLockProvider;
        }

        public IDisposable AcquireLock(string key)
        {
            return DelayedDisposable.AquireLock(distributedLockProvider, key);
        }

        public IDisposable AcquireReadLock(string key)
        {
            // Read and write locks are not told apart, so a reader also waits for every writer and
            // every other reader.
            return AcquireLock(key);
        }

        public void AddInSet(string key, string value)
        {
            using (AcquireLock(key))
            {
                byte[] members = GetBytes(key);
                // A missing key starts an empty set, so the first AddInSet creates the entry.
                HashSet<string> set = members == null ? new HashSet<string>() : JsonSerializer.Deserialize<HashSet<string>>(members);
                // A stored JSON literal null deserializes to null rather than failing, and it is
                // rejected here before Add is called on it.
                if (set == null)
                {
                    Trace.WriteLine("Incorrect value (null) deserialized. Make sure you are using CacheStorage inside single-instance application deployment only.");
                    throw new ApplicationException("Incorrect value (null) deserialized. Make sure you are using CacheStorage inside single-instance application deployment only.");
                }

                // Adding a member that is already present leaves the set unchanged, but it is
                // still written back.
                _ = set.Add(value);
                SetBytes(key, JsonSerializer.SerializeToUtf8Bytes(set));
            }
        }

        public void Delete(string key)
        {
            distributedCache.Remove(key);
        }

        public bool DeleteInSet(string key, string value)
        {
            using (this.AcquireLock(key))
            {
                byte[] members = GetBytes(key);
                if (members != null)
                {
                    HashSet<string> set = JsonSerializer.Deserialize<HashSet<string>>(members);
                    if (set.Remove(value))
                    {
                        // When the last member is removed the key is deleted instead of storing an
                        // empty set, so Exists and GetBytes then report it as missing.
                        if (set.Any())
                        {
                            SetBytes(key, JsonSerializer.SerializeToUtf8Bytes(set));
                        }
                        else
                        {
                            Delete(key);
                        }

                        return true;
                    }
                }

                return false;
            }
        }

        public void DeleteMasterKey(string key)
        {
            using (AcquireLock(key))
            {
                distributedCache.Remove(key);
            }
        }

        public void DeleteSet(string key)
        {
            using (AcquireLock(key))
            {
                Delete(key);
            }
        }

        /// <summary>
        /// The whole stored value is fetched just to test whether it is there.
        /// </summary>
        public bool Exists(string key)
        {
            return distributedCache.Get(key) != null;
        }

        public bool ExistsInSet(string key, string value)
        {
            byte[] members = GetBytes(key);
            // A missing key means no members, so this returns false without deserializing.
            return members == null ? false : JsonSerializer.Deserialize<HashSet<string>>(members).Contains(value);
        }

        public IEnumerable<string> GetAllMembersInSet(string key)
        {
            byte[] members = GetBytes(key);
            if (members != null)
            {
                return JsonSerializer.Deserialize<HashSet<string>>(members);
            }

            return Array.Empty<string>();
        }

        public byte[] GetBytes(string key)
        {
            return distributedCache.Get(key);
        }

        public long GetCountInSet(string key)
        {
            // Counts by deserializing the whole set, so the cost grows with the set's size; a
            // missing key counts as 0.
            return GetAllMembersInSet(key).Count();
        }

        public string GetString(string key)
        {
            return distributedCache.GetString(key);
        }

        public void SetBytes(string key, byte[] value)
        {
            distributedCache.Set(key, value);
        }

        public void SetString(string key, string value)
        {
            distributedCache.SetString(key, value);
        }

        public class DelayedDisposable : IDisposable
        {
            /// <summary>
            /// Both dictionaries are static and keyed by cache key, so every storage instance in
            /// the process shares one handle and one semaphore per key.
            /// </summary>
            private static readonly ConcurrentDictionary<string, DelayedDisposable> DelayedDisposables = new ConcurrentDictionary<string, DelayedDisposable>();
            private static readonly ConcurrentDictionary<string, SemaphoreSlim> localLocks = new ConcurrentDictionary<string, SemaphoreSlim>();
            private bool disposedValue;
            private SemaphoreSlim localLock;

            public static IDisposable AquireLock(IDistributedLockProvider distributedLockProvider,
                 string key)
            {
                SemaphoreSlim localLock = localLocks.GetOrAdd(key, k => new SemaphoreSlim(1, 1));

                // The local lock is held until the returned handle is disposed, so threads of this
                // process take the shared distributed handle one at a time.
                localLock.Wait();
                try
                {
                    // The distributed lock is acquired only when no handle is cached for the key;
                    // otherwise the handle kept from an earlier, still-delayed release is reused.
                    DelayedDisposable delayedDisposable = DelayedDisposables.GetOrAdd(key, k => new DelayedDisposable(key, TimeSpan.FromSeconds(5), distributedLockProvider.AcquireLock(key)));
                    // Stops a pending release timer so the reused handle stays held; this throws
                    // if the timer already fired, and the catch below then frees the semaphore.
                    delayedDisposable.Reset();
                    // Stored so that Dispose releases the same semaphore this call waited on.
                    delayedDisposable.localLock = localLock;
                    return delayedDisposable;
                }
                catch
                {
                    localLock.Release();
                    throw;
                }
            }

            public DelayedDisposable(string key, TimeSpan delay, IDistributedSynchronizationHandle distributedSynchronizationHandle)
            {
                Key = key;
                Delay = delay;
                Lock = distributedSynchronizationHandle;
                Timer = new Timer(TimerCallback, null, Timeout.Infinite, Timeout.Infinite);
            }

            public IDistributedSynchronizationHandle Lock { get; private set; }

            public string Key { get; private set; }

            public TimeSpan Delay { get; private set; }

            private Timer Timer { get; set; }

            public void Reset()
            {
                if (disposedValue)
                {
                    throw new ObjectDisposedException("DelayedDisposable");
                }

                _ = Timer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            /// <summary>
            /// Runs when the delay passes with no new acquisition: it drops both per-key entries
            /// and then releases the distributed lock.
            /// </summary>
            private void TimerCallback(object state)
            {
                _ = DelayedDisposables.TryRemove(Key, out _);
                _ = localLocks.TryRemove(Key, out _);
                disposedValue = true;
                Timer.Dispose();
                Lock.Dispose();
            }

            public void Dispose()
            {
                // Starts the release countdown instead of freeing the distributed lock at once,
                // while the local semaphore is released right away for the next thread.
                _ = Timer.Change(Delay, Timeout.InfiniteTimeSpan);
                localLock.Release();
            }
        }
    }
}
