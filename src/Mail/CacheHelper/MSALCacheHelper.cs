/*
 * Keeps a string-to-string map behind a reader-writer lock, so many threads can look up entries at
 * once while an insert or removal runs alone. Get takes the read lock, while InsertOrUpdate and
 * Remove take the write lock, and each method releases its lock in a finally block. An exception
 * inside a locked region is handed to NTrace and not rethrown, so the caller sees a null result or
 * an unchanged map instead.
 */
using ZENMETRA.Common.Types.Patterns;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Diagnostics.Tracing;
using System;
using System.Collections.Generic;
using System.Threading;

namespace ZENMETRA.Notification.Mail.CacheHelper
{
    public class MSALCacheHelper : NSingleton<MSALCacheHelper>
    {
        private Dictionary<String, String> Cache { get; set; }
        /// <summary>
        /// Every method below uses this one lock. It is created without recursion support, so a
        /// thread that enters it again while already holding it gets an exception.
        /// </summary>
        private readonly ReaderWriterLockSlim Locker = new ReaderWriterLockSlim();


        public MSALCacheHelper() : base()
        {
            Cache = new Dictionary<String, String>(); 
        }

        public String Get(String key)
        {
            Locker.EnterReadLock();

            try
            {
                // A missing key ends at the null return below. So does a null key, whose lookup
                // throws inside this block and is logged.
                if (Cache.ContainsKey(key))
                    return Cache[key];
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error(ex, false);
            }
            finally
            {
                Locker.ExitReadLock();
            }

            return null;
        }


        public void InsertOrUpdate(String key, String token)
        {
            // A token for which Assigned returns false is skipped without taking the lock, so an
            // existing entry is never cleared this way; Remove does that.
            if (token.Assigned())
            {
                Locker.EnterWriteLock();

                try
                {
                    if (Cache.ContainsKey(key))
                        Cache[key] = token;
                    else
                        Cache.Add(key, token);
                }
                catch (Exception ex)
                {
                    NTrace.Instance().Error(ex, false);
                }
                finally
                {
                    Locker.ExitWriteLock();
                }
            }
        }

        public void Remove(String key)
        {
            Locker.EnterWriteLock();

            try
            {
                if (Cache.ContainsKey(key))
                    Cache.Remove(key);
            }
            catch (Exception ex)
            {
                NTrace.Instance().Error(ex, false);
            }
            finally
            {
                Locker.ExitWriteLock();
            }
        }
    }
}
