/*
 * Defines an ApplicationException subtype carrying a message and, optionally, the exception that
 * caused it.
 */
namespace MemoryProfiler {
    using System;

    public class ApplicationFailure:ApplicationException {
        public ApplicationFailure(string message):base(message) {}

        public ApplicationFailure(string message,Exception innerException):base(message,innerException) {}
    }
}
