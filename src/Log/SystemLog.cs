/*
 * Process-wide logger that writes to a SystemLog folder under the executable's folder. Each static
 * method locks the single instance, appends through BaseLog and ignores exceptions, so a failed
 * write never reaches the caller.
 */
using System;
using System.Windows.Forms;

namespace Torlero.CSharp.Common.Log
{
	public class SystemLog : BaseLog
	{
		/// <summary>
		/// Single shared instance; locking it serializes every SystemLog write in this process.
		/// </summary>
		private static SystemLog s_instance = new SystemLog(Application.StartupPath);

		public SystemLog(string rootPath)
			: base(rootPath, "SystemLog")
		{
		}

		public static void LogInfo(string content)
		{
			lock (s_instance)
			{
				try
				{
					// Labels are five characters each so entries align.
					s_instance.WriteLine(s_instance.GetLogPath(), "Info ", content);
				}
				catch
				{
				}
			}
		}

		public static void LogDebug(string content)
		{
			lock (s_instance)
			{
				try
				{
					s_instance.WriteLine(s_instance.GetLogPath(), "Debug", content);
				}
				catch
				{
				}
			}
		}

		public static void LogWarning(string content)
		{
			lock (s_instance)
			{
				try
				{
					s_instance.WriteLine(s_instance.GetLogPath(), "Warn ", content);
				}
				catch
				{
				}
			}
		}

		public static void LogError(string content)
		{
			lock (s_instance)
			{
				try
				{
					s_instance.WriteLine(s_instance.GetLogPath(), "Error", content);
				}
				catch
				{
				}
			}
		}

		public static void LogException(Exception ex)
		{
			lock (s_instance)
			{
				try
				{
					string exLogPath = s_instance.GetLogPath();
					// The message is written as a level line and the stack trace as raw text after
					// it; sharing one lock keeps the pair together.
					s_instance.WriteLine(exLogPath, "Excep", ex.Message);
					s_instance.WriteText(exLogPath, ex.StackTrace);
				}
				catch
				{
				}
			}
		}

		public static void LogText(string content)
		{
			lock (s_instance)
			{
				try
				{
					s_instance.WriteText(s_instance.GetLogPath(), content);
				}
				catch
				{
				}
			}
		}
	}
}
