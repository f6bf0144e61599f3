/*
 * Defines an operation built on OperationBase that holds previously captured exception state. When
 * it runs, it passes that state, together with itself, to the session's C method.
 */
#pragma warning disable 1591

using System;

namespace MemoryProfiler
{
    public partial class ProfilingSession
        : IDisposable
    {
        private sealed class DeferredCall
            : OperationBase
        {
            /// <summary>
            /// Captured at construction and only read in Run.
            /// </summary>
            ProfilingSession dbCtxt;
            ObjectTable previousAppExceptionThreadId;
            ObjectTable previousAppExceptionTime;
            ArgumentBlock previousAppExceptionKind;
            CheckpointSet previousAppExceptionStackTrace;
            CallbackInfo previousAppExceptionEntries;
            object previousAppException;

            internal DeferredCall(
                ProfilingSession dbCtxt,
                ObjectTable previousAppExceptionThreadId, ObjectTable previousAppExceptionTime, ArgumentBlock previousAppExceptionKind, CheckpointSet previousAppExceptionStackTrace, CallbackInfo previousAppExceptionEntries,
                object previousAppException, object exception
                )
                : base(null, null, exception)
            {
                this.dbCtxt=dbCtxt;
                this.previousAppExceptionThreadId=previousAppExceptionThreadId;
                this.previousAppExceptionTime=previousAppExceptionTime;
                this.previousAppExceptionKind=previousAppExceptionKind;
                this.previousAppExceptionStackTrace=previousAppExceptionStackTrace;
                this.previousAppExceptionEntries=previousAppExceptionEntries;
                this.previousAppException=previousAppException;
            }

            protected override OperationResult Run()
            {
                // With no previous exception nothing is passed on, and Run still returns
                // OperationResult.S.
                if (previousAppException!=null) {
                      // The operation passes itself as the last argument, so C receives the
                      // running operation along with the stored state.
                      dbCtxt.C(previousAppExceptionThreadId, previousAppExceptionTime, previousAppExceptionKind, previousAppExceptionStackTrace, previousAppExceptionEntries, previousAppException, this);
                }
                return OperationResult.S;
                  }
        }
    }
}
