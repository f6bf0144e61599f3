using System;
using System.Diagnostics;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// Hands out the loggers that the profiler's classes write to; each logger writes through NLog.
	/// </summary>
	public static class LoggerManager
	{
		private static readonly ILogger nullLogger = new NLogLogger(NLog.LogManager.CreateNullLogger());

		/// <summary>
		/// A logger that writes nowhere.
		/// </summary>
		public static ILogger NullLogger
		{
			get { return nullLogger; }
		}

		/// <summary>
		/// Drops any earlier logging configuration, so the one that follows starts clean.
		/// </summary>
		public static void Init()
		{
			NLog.LogManager.Configuration = null;
		}

		public static ILogger GetLogger(string name)
		{
			return new NLogLogger(NLog.LogManager.GetLogger(name));
		}

		/// <summary>
		/// Gets the logger named after the class whose method calls this one.
		/// </summary>
		public static ILogger GetCurrentClassLogger()
		{
			Type callerType = new StackFrame(1, false).GetMethod().DeclaringType;
			return GetLogger(callerType.FullName);
		}
	}

	/// <summary>
	/// Creates the logs of the profiler's core classes.
	/// </summary>
	public static class Logs
	{
		public static ICorporateLog CreateLog(string name)
		{
			return new NLogLogger(NLog.LogManager.GetLogger(name));
		}

		public static ICorporateLog CreateLog(Type type)
		{
			return CreateLog(type.FullName);
		}
	}

	internal sealed class NLogLogger : ILogger, ICorporateLog
	{
		private readonly NLog.Logger logger;

		internal NLogLogger(NLog.Logger logger)
		{
			this.logger = logger;
		}

		public void Debug(string message, Exception t) { logger.Debug(t, message); }
		public void Debug(string message) { logger.Debug(message); }
		public void Info(string message, Exception t) { logger.Info(t, message); }
		public void Info(string message) { logger.Info(message); }
		public void Warn(string message, Exception t) { logger.Warn(t, message); }
		public void Warn(string message) { logger.Warn(message); }
		public void Error(string message, Exception t) { logger.Error(t, message); }
		public void Error(string message) { logger.Error(message); }
		public void Fatal(string message, Exception t) { logger.Fatal(t, message); }
		public void Fatal(string message) { logger.Fatal(message); }

		public void Trace(string message) { logger.Trace(message); }
		public void Failure(string message) { logger.Error(message); }
		public void Exception(string message, Exception exception) { logger.Error(exception, message); }

		public bool IsDebugEnabled { get { return logger.IsDebugEnabled; } }
		public bool IsInfoEnabled { get { return logger.IsInfoEnabled; } }
		public bool IsWarnEnabled { get { return logger.IsWarnEnabled; } }
		public bool IsErrorEnabled { get { return logger.IsErrorEnabled; } }
		public bool IsFatalEnabled { get { return logger.IsFatalEnabled; } }
	}
}
