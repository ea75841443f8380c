using System;
using System.Windows.Forms;

namespace Torlero.CSharp.Common.Log
{
	public class SystemLog : BaseLog
	{
		private static SystemLog s_instance = new SystemLog(Application.StartupPath);

		public SystemLog(string rootPath)
			: base(rootPath, "SystemLog")
		{
		}

		public static void LogInfo(string content)
		{
			lock (SystemLog.s_instance)
			{
				try
				{
					Torlero.CSharp.Common.Log.SystemLog.s_instance.WriteLine(Torlero.CSharp.Common.Log.SystemLog.s_instance.GetLogPath(), "Info ", content);
					return;
				}
				catch
				{
					return;
				}
			}
		}

		public static void LogDebug(string content)
		{
			lock (SystemLog.s_instance)
			{
				try
				{
					Torlero.CSharp.Common.Log.SystemLog.s_instance.WriteLine(Torlero.CSharp.Common.Log.SystemLog.s_instance.GetLogPath(), "Debug", content);
					return;
				}
				catch
				{
					return;
				}
			}
		}

		public static void LogWarning(string content)
		{
			lock (SystemLog.s_instance)
			{
				try
				{
					Torlero.CSharp.Common.Log.SystemLog.s_instance.WriteLine(Torlero.CSharp.Common.Log.SystemLog.s_instance.GetLogPath(), "Warn ", content);
					return;
				}
				catch
				{
					return;
				}
			}
		}

		public static void LogError(string content)
		{
			lock (SystemLog.s_instance)
			{
				try
				{
					Torlero.CSharp.Common.Log.SystemLog.s_instance.WriteLine(Torlero.CSharp.Common.Log.SystemLog.s_instance.GetLogPath(), "Error", content);
					return;
				}
				catch
				{
					return;
				}
			}
		}

		public static void LogException(Exception ex)
		{
			lock (SystemLog.s_instance)
			{
				try
				{
					string exLogPath = Torlero.CSharp.Common.Log.SystemLog.s_instance.GetLogPath();
					Torlero.CSharp.Common.Log.SystemLog.s_instance.WriteLine(exLogPath, "Excep", ex.Message);
					Torlero.CSharp.Common.Log.SystemLog.s_instance.WriteText(exLogPath, ex.StackTrace);
					return;
				}
				catch
				{
					return;
				}
			}
		}

		public static void LogText(string content)
		{
			lock (SystemLog.s_instance)
			{
				try
				{
					Torlero.CSharp.Common.Log.SystemLog.s_instance.WriteText(Torlero.CSharp.Common.Log.SystemLog.s_instance.GetLogPath(), content);
					return;
				}
				catch
				{
					return;
				}
			}
		}
	}
}
