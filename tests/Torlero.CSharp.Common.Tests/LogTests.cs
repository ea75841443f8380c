/*
 * Checks the log classes by what they leave on disk. Each writes under the startup folder, in a
 * folder named after the class, to a file named for today's date, with a level tag opening each
 * line. The second test checks that starting a new day's file deletes older logs.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Torlero.CSharp.Common.Log;
using Xunit;

namespace Torlero.CSharp.Common.Tests
{
    public class LogTests
    {
        private static string TodayLog(string folder)
        {
            return Path.Combine(Application.StartupPath, folder, DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        [Fact]
        public void EachLog_WritesTheLineWithItsLevelToTodaysFileInItsFolder()
        {
            string mark = Guid.NewGuid().ToString();
            Log.Log.LogError(mark);
            PrintLog.LogInfo(mark);
            SystemLog.LogWarning(mark);
            TestLog.LogException(new InvalidOperationException(mark));

            Assert.StartsWith("[Error ", Line("Log", mark));
            Assert.StartsWith("[Info  ", Line("PrintLog", mark));
            Assert.StartsWith("[Warn  ", Line("SystemLog", mark));
            Assert.StartsWith("[Excep ", Line("TestLog", mark));
        }

        private static string Line(string folder, string mark)
        {
            // Picks this run's line by its ending: a closing bracket, the GUID mark and one
            // trailing space. Lines from earlier runs in the same file never match.
            return Array.Find(File.ReadAllLines(TodayLog(folder)), line => line.EndsWith("] " + mark + " "));
        }

        [Fact]
        public void NewDaysFile_DeletesLogFilesThirtyOrMoreDaysOld()
        {
            string dir = Path.Combine(Application.StartupPath, "TestLog");
            Directory.CreateDirectory(dir);
            // Thirty days back must be deleted and twenty-nine kept, which pins the cut-off
            // exactly at thirty days.
            string old = Path.Combine(dir, DateTime.Now.AddDays(-30).ToString("yyyyMMdd") + ".log");
            string recent = Path.Combine(dir, DateTime.Now.AddDays(-29).ToString("yyyyMMdd") + ".log");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");
            // With today's file gone, the next write starts a new day's file, and that is when old
            // files are pruned.
            File.Delete(TodayLog("TestLog"));

            TestLog.LogDebug("new day");

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Assert.Contains("[Debug ", File.ReadAllText(TodayLog("TestLog")));
        }
    }
}
