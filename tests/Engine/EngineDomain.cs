using System;

namespace Program.Tests.Engine
{
    /// <summary>
    /// The engine in an application domain of its own, as its singletons (EnvironmentManager, TvsuLogger, the dock and USB
    /// records) are made once per domain: Engine is a T made there. Dispose unloads the domain.
    /// </summary>
    sealed class EngineDomain<T> : IDisposable where T : MarshalByRefObject
    {
        readonly AppDomain domain = AppDomain.CreateDomain("engine", null, AppDomain.CurrentDomain.SetupInformation);
        public readonly T Engine;

        public EngineDomain()
        {
            Engine = (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        public void Dispose()
        {
            AppDomain.Unload(domain);
        }
    }
}
