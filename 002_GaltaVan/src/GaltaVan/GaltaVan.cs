/*
 * Declares shared contracts: an interface exposing a version number, a logger with message-only
 * and message-plus-exception methods and an enabled check for each level, a detailed logger adding
 * a string-details form, a test for remoting exceptions, and process and folder enums.
 */
using System;

namespace GaltaVan.ComponentModel
{
	public interface IVersioned
	{
		int Version
		{
			get;
		}
	}
}

namespace GaltaVan.Diagnostics
{
	public interface IDetailedLogger : ILogger
	{
		void Debug(string message, string detailsText);

		void Info(string message, string detailsText);

		void Warn(string message, string detailsText);

		void Error(string message, string detailsText);

		void Fatal(string message, string detailsText);
	}

	public interface ILogger
	{
		void Debug(string message, Exception t);

		void Debug(string message);

		void Info(string message, Exception t);

		void Info(string message);

		void Warn(string message, Exception t);

		void Warn(string message);

		void Error(string message, Exception t);

		void Error(string message);

		void Fatal(string message, Exception t);

		void Fatal(string message);

		bool IsDebugEnabled
		{
			get;
		}

		bool IsInfoEnabled
		{
			get;
		}

		bool IsWarnEnabled
		{
			get;
		}

		bool IsErrorEnabled
		{
			get;
		}

		bool IsFatalEnabled
		{
			get;
		}
	}

	public interface IRemotingExceptionIdentifier
	{
		bool IsRemotingException(Exception e);
	}

	/// <summary>
	/// Numbered like the serialization ProcessType, so a cast between the two keeps the member.
	/// </summary>
	public enum ProcessType
	{
		Any = 0,
		Unmanaged = 1,
		Managed = 2,
		Silverlight = 3
	}
}

namespace GaltaVan.IO
{
	public enum AdditionalSpecialFolders
	{
		Systemx64 = 41
	}
}
