/*
 * Groups a managed runtime with an optional app domain, thread and numeric context id, and exposes
 * them read-only; each field is set only by a constructor and never changes afterwards.
 */
using System;

namespace App
{
    class RuntimeContext
    {

        private readonly GaltaVan.Profiler.Runtime.ManagedAppDomain appDomain;
        private readonly uint contextId;

        private readonly GaltaVan.Profiler.Runtime.ManagedRuntime runtime;

        private readonly GaltaVan.Profiler.Runtime.ManagedThread thread;


        /// <summary>
        /// Runtime-only form: AppDomain and Thread stay null and ContextId stays 0, so readers of
        /// those properties must allow for these defaults.
        /// </summary>
        internal RuntimeContext(GaltaVan.
            Profiler.Runtime.ManagedRuntime runtime)
        {
            this.runtime = runtime;
        }

        /// <summary>
        /// Stores each argument exactly as given, without null checks.
        /// </summary>
        internal RuntimeContext(GaltaVan.
            Profiler.Runtime.
                ManagedRuntime runtime, 
                GaltaVan.Profiler.Runtime.
                    ManagedAppDomain appDomain, 
                    GaltaVan.
                           Profiler.
                           Runtime.
                           ManagedThread thread, 
                           uint contextId)
        {
            this.runtime = runtime;
            this.appDomain = appDomain;
            this.thread = thread;
            this.contextId = contextId;
        }

        public GaltaVan.Profiler.Runtime.ManagedAppDomain 
            AppDomain
        {
            get
            {
                return appDomain;
            }
        }

        public GaltaVan.Profiler.Runtime.ManagedRuntime 
            Runtime
        {
            get
            {
                return runtime;
            }
        }

        public GaltaVan.Profiler.Runtime.ManagedThread 
            Thread
        {
            get
            {
                return thread;
            }
        }

        /// <summary>
        /// Only this property is internal; a value of 0 may come from either constructor.
        /// </summary>
        internal uint ContextId
        {
            get
            {
                return contextId;
            }
        }

    }
}
