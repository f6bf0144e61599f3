using System;

namespace GaltaVan.Diagnostics
{
    /// <summary>
    /// Logging helpers of the profiler's classes.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Logs the begin of the named scope now and its end when the returned scope is disposed.
        /// </summary>
        public static IDisposable LogScope(ILogger logger, string name)
        {
            logger.Debug("Begin " + name);
            return new Scope(logger, name);
        }

        private sealed class Scope : IDisposable
        {
            private readonly ILogger logger;
            private readonly string name;

            internal Scope(ILogger logger, string name)
            {
                this.logger = logger;
                this.name = name;
            }

            public void Dispose()
            {
                logger.Debug("End " + name);
            }
        }
    }
}
