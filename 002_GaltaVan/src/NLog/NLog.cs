/*
 * Declares NLog's callback delegates and configuration enums. An AsynchronousAction, plain or with
 * one typed argument, receives an AsyncContinuation, which takes an Exception.
 */
using System;

namespace NLog
{
	public delegate string LogMessageGenerator();
}

namespace NLog.Common
{
	public delegate void AsyncContinuation(Exception exception);

	public delegate void AsynchronousAction(AsyncContinuation asyncContinuation);

	public delegate void AsynchronousAction<T>(T argument, AsyncContinuation asyncContinuation);
}

namespace NLog.Config
{
	public delegate object ConfigurationItemCreator(Type itemType);

	public interface IInstallable
	{
		void Install(InstallationContext installationContext);

		void Uninstall(InstallationContext installationContext);

		/// <summary>
		/// The result is nullable, so callers must handle null as well as true and false.
		/// </summary>
		bool? IsInstalled(InstallationContext installationContext);
	}

	public enum StackTraceUsage
	{
		None = 0,
		WithoutSource = 1,
		WithSource = 2,
		/// <summary>
		/// Max shares 2 with WithSource, so it names the top level and is not a level of its own.
		/// </summary>
		Max = 2
	}
}

namespace NLog.Filters
{
	public enum FilterResult
	{
		Neutral = 0,
		Log = 1,
		Ignore = 2,
		LogFinal = 3,
		IgnoreFinal = 4
	}
}

namespace NLog.LayoutRenderers
{
	public enum GarbageCollectorProperty
	{
		TotalMemory = 0,
		TotalMemoryForceCollection = 1,
		CollectionCount0 = 2,
		CollectionCount1 = 3,
		CollectionCount2 = 4,
		MaxGeneration = 5
	}

	public enum StackTraceFormat
	{
		Raw = 0,
		Flat = 1,
		DetailedFlat = 2
	}
}

namespace NLog.Layouts
{
	public enum CsvColumnDelimiterMode
	{
		Auto = 0,
		Comma = 1,
		Semicolon = 2,
		Tab = 3,
		Pipe = 4,
		Space = 5,
		Custom = 6
	}

	public enum CsvQuotingMode
	{
		All = 0,
		Nothing = 1,
		Auto = 2
	}
}

namespace NLog.LogReceiverService
{
	public interface ILogReceiverClient
	{
		/// <summary>
		/// A Begin/End pair in the standard asynchronous pattern: the IAsyncResult returned here is
		/// passed to EndProcessLogMessages.
		/// </summary>
		IAsyncResult BeginProcessLogMessages(NLogEvents events, AsyncCallback callback, object asyncState);

		void EndProcessLogMessages(IAsyncResult result);
	}
}

namespace NLog.Targets
{
	public enum ArchiveNumberingMode
	{
		Sequence = 0,
		Rolling = 1
	}

	public enum FileArchivePeriod
	{
		None = 0,
		Year = 1,
		Month = 2,
		Day = 3,
		Hour = 4,
		Minute = 5
	}

	public enum LineEndingMode
	{
		Default = 0,
		CRLF = 1,
		CR = 2,
		LF = 3,
		None = 4
	}

	public enum NetworkTargetOverflowAction
	{
		Error = 0,
		Split = 1,
		Discard = 2
	}

	public enum SmtpAuthenticationMode
	{
		None = 0,
		Basic = 1,
		Ntlm = 2
	}

	public enum WebServiceProtocol
	{
		Soap11 = 0,
		Soap12 = 1,
		HttpPost = 2,
		HttpGet = 3
	}
}

namespace NLog.Targets.Wrappers
{
	public enum AsyncTargetWrapperOverflowAction
	{
		Grow = 0,
		Discard = 1,
		Block = 2
	}

	public enum LogOnProviderType
	{
		Default = 0
	}

	public enum SecurityImpersonationLevel
	{
		Anonymous = 0,
		Identification = 1,
		Impersonation = 2,
		Delegation = 3
	}

	/// <summary>
	/// Numbers start at 2 and skip 6 and 7, so 0, the default of an unset field, names no member.
	/// </summary>
	public enum SecurityLogOnType
	{
		Interactive = 2,
		Network = 3,
		Batch = 4,
		Service = 5,
		NetworkClearText = 8,
		NewCredentials = 9
	}
}
