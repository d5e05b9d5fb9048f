using System;

namespace Program.Tests.Engine
{
    /// <summary>
    /// The engine in an application domain of its own, as its singletons (EnvironmentManager, TvsuLogger, the dock and USB
    /// records) are made once per domain: Engine is a T made there, from the build folder (not a shadow copy), which is
    /// the engine's install folder. Dispose unloads the domain.
    /// </summary>
    sealed class EngineDomain<T> : IDisposable where T : MarshalByRefObject
    {
        readonly AppDomain domain;
        public readonly T Engine;

        public EngineDomain()
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ShadowCopyFiles = "false";
            domain = AppDomain.CreateDomain("engine", null, setup);
            Engine = (T)domain.CreateInstanceAndUnwrap(typeof(T).Assembly.FullName, typeof(T).FullName);
        }

        public void Dispose()
        {
            AppDomain.Unload(domain);
        }
    }
}
