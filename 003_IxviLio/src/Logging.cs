using System;
using System.Reflection;
using log4net;

namespace IxviLio
{
	/// <summary>
	/// Static logging helper used across the library.
	/// </summary>
	public static class Logging
	{
		/// <summary>
		/// The logger is named after this class, so log4net configuration applies to it under that
		/// name.
		/// </summary>
		private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// Set what the logging output should be, disabled (silent in assembly), to Windows Console or to a Log4Net output
		public enum LoggingType { Disabled, Windows, Log4Net }

		// Severity of logging to Debug output
		public enum LoggingLevel { Info, Debug, Warn, Error, Fatal }

		/// <summary>
		/// Level defaults to Info when left out. The local loggingType below decides which branch
		/// runs on every call.
		/// </summary>
		public static void Log(string logMsg, LoggingLevel level = LoggingLevel.Info)
		{
			var loggingType = LoggingType.Windows;

			switch(loggingType)
			{
				case LoggingType.Disabled:
					// Do nothing
					break;

				case LoggingType.Windows:
					switch(level)
					{
						case LoggingLevel.Debug:
							break;
						case LoggingLevel.Info:
							break;
						case LoggingLevel.Warn:
							break;
						case LoggingLevel.Error:
							break;
						case LoggingLevel.Fatal:
							break;
						default:
							break;
					}
					break;

				case LoggingType.Log4Net:
					// Each level maps to the log4net method of the same severity; a level not
					// listed produces no output.
					switch(level)
					{
						case LoggingLevel.Debug:
							Logger.Debug(logMsg);
							break;
						case LoggingLevel.Info:
							Logger.Info(logMsg);
							break;
						case LoggingLevel.Warn:
							Logger.Warn(logMsg);
							break;
						case LoggingLevel.Error:
							Logger.Error(logMsg);
							break;
						case LoggingLevel.Fatal:
							Logger.Fatal(logMsg);
							break;
						default:
							break;
					}
					break;

				default:
					// Do nothing
					break;
			}
		}
	}
}
