/*
 * Appends dated log entries to one file per day under a fixed folder. The constructor creates the
 * folder if needed, and GetLogPath picks the current day's file. Each write method appends to that
 * file, but when the file is missing it first prunes old dated files and then creates it.
 * Subclasses serialize calls with their own lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Torlero.CSharp.Common.Helper;

namespace Torlero.CSharp.Common.Log
{
	//日志
	public abstract class BaseLog
	{
		/// <summary>
		/// Age limit in days: dated files this many days old or older are deleted when pruning
		/// runs.
		/// </summary>
		private readonly int C_MaxLogFileCount = 30;
		private string m_logFileDir = string.Empty;

		protected BaseLog(string rootPath, string logFolderName)
		{
			m_logFileDir = rootPath + "\\" + logFolderName;
			if (!Directory.Exists(m_logFileDir))
			{
				Directory.CreateDirectory(m_logFileDir);
			}
		}

		protected string GetLogPath()
		{
			// The path is taken from the local clock on every call, so writes move to a new
			// yyyyMMdd.log after midnight.
			return string.Format("{0}\\{1}.log", m_logFileDir, DateTime.Now.ToString("yyyyMMdd"));
		}

		protected void WriteLine(string filePath, string level, string content)
		{
			var fileInfo = new FileInfo(filePath);
			if (!fileInfo.Exists)
			{
				// Pruning runs only when a file is about to be created, which is normally the
				// first write of a day.
				this.ClearLogFiles(this.m_logFileDir, this.C_MaxLogFileCount);
				fileInfo.Create().Close();
			}
			// FileShare.ReadWrite lets other handles use the file while it is open, and seeking to
			// the end turns each write into an append.
			using (var fileSteam = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
			{
				var streamWriter = new StreamWriter(fileSteam, Encoding.Default);
				streamWriter.BaseStream.Seek(0, SeekOrigin.End);
				streamWriter.Write(string.Format("[{0} {1}] {2} \r\n", level, DateTime.Now, content));
				streamWriter.Flush();
				streamWriter.Close();
			}
		}

		/// <summary>
		/// Same as WriteLine, except the timestamp text comes from the helper formatter instead of
		/// DateTime's default format.
		/// </summary>
		protected void WriteLine2(string filePath, string level, string content)
		{
			var fileInfo = new FileInfo(filePath);
			if (!fileInfo.Exists)
			{
				this.ClearLogFiles(this.m_logFileDir, this.C_MaxLogFileCount);
				fileInfo.Create().Close();
			}
			using (var fileSteam = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
			{
				var streamWriter = new StreamWriter(fileSteam, Encoding.Default);
				streamWriter.BaseStream.Seek(0, SeekOrigin.End);
				//年月日时分秒毫秒都要
				streamWriter.Write(string.Format("[{0} {1}] {2} \r\n", level, Helper.Helper.DateTimeToString_yyyy_MM_dd_HH_mm_ss_fff(DateTime.Now), content));
				streamWriter.Flush();
				streamWriter.Close();
			}
		}

		protected void WriteText(string filePath, string content)
		{
			var fileInfo = new FileInfo(filePath);
			if (!fileInfo.Exists)
			{
				this.ClearLogFiles(this.m_logFileDir, this.C_MaxLogFileCount);
				fileInfo.Create().Close();
			}

			using (var fileSteam = new FileStream(filePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
			{
				var streamWriter = new StreamWriter(fileSteam, Encoding.Default);
				streamWriter.BaseStream.Seek(0, SeekOrigin.End);
				streamWriter.Write(content);
				streamWriter.Write("\r\n");
				streamWriter.Flush();
				streamWriter.Close();
			}
		}

		private void DeleteFile(string filePath)
		{
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}
		}

		private void ClearLogFiles(string logRootPath, int saveCount)
		{
			// Subfolders are searched too. Only names that are exactly eight characters once .log
			// is removed are read as dates, and the empty catch skips any that fail to parse.
			var fileList = Directory.GetFiles(logRootPath, "*", SearchOption.AllDirectories);
			foreach (var file in fileList)
			{
				var parts = file.Split('\\', '/');
				if (parts != null && parts.Length >= 2)
				{
					try
					{
						string fileFileName = parts.Last().Replace(".log", "");
						if (fileFileName.Length == 8)
						{
							fileFileName = fileFileName.Substring(0, 4) + "-" + fileFileName.Substring(4, 2) + "-" + fileFileName.Substring(6, 2);
							// Whole days between now and midnight of the file's date; with
							// saveCount 30, a file is removed once that count reaches 30.
							var days = DateTime.Now.Subtract(DateTime.Parse(fileFileName)).Days;
							if (days >= saveCount)
							{
								this.DeleteFile(file);
							}
						}
					}
					catch { }
				}
			}
		}
	}
}
