/*
 * Stand-in for small Matrix42 platform contracts: the unpersonalized security context, the service
 * description attribute, the engine host's controller and worker types, and the authorization
 * cache whose sessions the metrics count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Matrix42.Common.Collections;
using Matrix42.Engines.Contracts;
using Matrix42.Engines.Contracts.DataContracts;
using update4u.SPS.DataLayer;

namespace Matrix42.Persistence.Contracts
{
    public interface IUnpersonalizedSecurityContext : IDisposable
    {
    }

    /// <summary>The platform runs data access under the system account while this is open; the stand-in has no accounts.</summary>
    public class UnpersonalizedSecurityContext : IUnpersonalizedSecurityContext
    {
        public void Dispose()
        {
        }
    }
}

namespace Matrix42.Services.Description.Contracts
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ServiceReturnTypeAttribute : Attribute
    {
        public Type ReturnType { get; }

        public ServiceReturnTypeAttribute(Type returnType)
        {
            ReturnType = returnType;
        }
    }
}

namespace Matrix42.Engines.Contracts.DataContracts
{
    public class DTO
    {
    }

    public enum EngineWorkerType
    {
        Maintenance
    }
}

namespace Matrix42.Engines.Contracts
{
    public interface IWorkerEngine
    {
        void Activate(DTO activationParms);
    }
}

namespace Matrix42.Engines
{
    public abstract class EngineController
    {
        protected abstract Type WorkerType { get; }
        protected abstract EngineWorkerType EngineWorkerType { get; }
        protected virtual bool NeedDatalayer => false;

        /// <summary>Creates the controller's worker and activates it once, as the engine host does on a run.</summary>
        public void RunWorker(DTO activationParms)
        {
            if (NeedDatalayer && !SPSDataEngine.Instance().IsInitialized)
                throw new InvalidOperationException(EngineWorkerType + " worker needs the data layer, which is not initialized.");
            ((IWorkerEngine)Activator.CreateInstance(WorkerType)).Activate(activationParms);
        }
    }

    public abstract class WorkerEngine<T> : IWorkerEngine where T : DTO
    {
        public abstract void Activate(T activationParms);

        void IWorkerEngine.Activate(DTO activationParms) => Activate((T)activationParms);
    }
}

namespace Matrix42.Common.Collections
{
    public interface ICollectionCache<TKey, TValue>
    {
        IEnumerable<TKey> Keys { get; }
        void Set(TKey key, TValue value);
    }

    public class CollectionCache<TKey, TValue> : ICollectionCache<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public IEnumerable<TKey> Keys
        {
            get { lock (items) return items.Keys.ToArray(); }
        }

        public void Set(TKey key, TValue value)
        {
            lock (items) items[key] = value;
        }
    }
}

namespace Matrix42.Auth.Contracts.Authorization
{
    public class AuthorizationInfo
    {
        public string Token { get; set; }
    }
}

namespace Matrix42.Auth.Contracts.Cache
{
    public interface IAuthorizationCache
    {
    }
}

namespace Matrix42.Auth.STS.Cache
{
    using Matrix42.Auth.Contracts.Authorization;
    using Matrix42.Auth.Contracts.Cache;

    public abstract class CacheBase<T>
    {
        protected static ICollectionCache<string, T> Cache { get; } = new CollectionCache<string, T>();
    }

    /// <summary>
    /// Holds one entry per session token of the data file's Sessions table, then the entry for the
    /// wildcard query that the platform also keeps.
    /// </summary>
    public class AuthorizationCache : CacheBase<AuthorizationInfo>, IAuthorizationCache
    {
        public AuthorizationCache()
        {
            var sessions = SPSDataEngine.Instance().Table("Sessions");
            if (sessions != null)
                foreach (DataRow row in sessions.Rows)
                    Cache.Set(row.Field<string>("Token"), new AuthorizationInfo { Token = row.Field<string>("Token") });
            Cache.Set("*", new AuthorizationInfo { Token = "*" });
        }
    }
}
