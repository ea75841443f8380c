/*
 * Exercises the configuration, string, algorithm, iterator, tree-node, event, timer and
 * background-work helpers through their public calls. The two config classes are also checked
 * through a fresh instance that rereads the same file. Temporary files get GUID names and are
 * deleted in finally. Tests that wait on other threads use bounded waits, so a hang fails rather
 * than blocks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Threading;
using Torlero.CSharp.Common.Config;
using Torlero.CSharp.Common.Helper;
using Torlero.CSharp.Common.Other;
using Torlero.CSharp.Common.Other.Iterator;
using Xunit;

namespace Torlero.CSharp.Common.Tests
{
    public class OtherTests
    {
        /// <summary>
        /// Defaults are passed as rows of key and value; this config starts with Port 8080 and Name
        /// 设备.
        /// </summary>
        private class DeviceConfig : BaseConfig
        {
            public DeviceConfig(string path)
                : base(path, new[,] { { "Port", "8080" }, { "Name", "设备" } })
            {
            }
        }

        [Fact]
        public void BaseConfig_CreatesTheFileFromTheDefaultsAndPersistsValues()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                var config = new DeviceConfig(path);
                Assert.True(File.Exists(path));
                Assert.Equal("设备", config.GetValue("Name"));
                // A key that is neither a default nor set gives an empty string, not null.
                Assert.Equal(string.Empty, config.GetValue("Missing"));

                config.SetValue("Port", "9090");
                config.SetValue("Added", "1");
                // A second instance on the same path shows that SetValue reached the file,
                // including the added key. It also shows that existing values are not reset to the
                // defaults: Port stays 9090.
                var reloaded = new DeviceConfig(path);
                Assert.Equal("9090", reloaded.GetValue("Port"));
                Assert.Equal("1", reloaded.GetValue("Added"));
                Assert.Equal("设备", reloaded.GetValue("Name"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SettingsHelper_ReadsAndUpdatesNodesAndIgnoresMissingOnes()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The spaces around 1 in the file are trimmed away by GetValue.
            File.WriteAllText(path, "<settings><Port> 1 </Port></settings>");
            try
            {
                var settings = new SettingsHelper(path);
                Assert.Equal("1", settings.GetValue("Port"));
                Assert.Equal(string.Empty, settings.GetValue("Missing"));

                settings.UpdateValue("Port", "2");
                // Updating a node that does not exist adds nothing, as the reload below shows.
                settings.UpdateValue("Missing", "3");
                var reloaded = new SettingsHelper(path);
                Assert.Equal("2", reloaded.GetValue("Port"));
                Assert.Equal(string.Empty, reloaded.GetValue("Missing"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void GetSubTreeNodeConfigStr_KeepsNestedBracketsWhole()
        {
            // Splits on top-level commas only: the commas inside b's braces stay, giving three
            // parts.
            Assert.Equal(new List<string> { "a", "b:{x,y:{1,2}}", "c" }, Global.GetSubTreeNodeConfigStr("a,b:{x,y:{1,2}},c"));
            Assert.Equal(new List<string> { "water:{5}", "air" }, Global.GetSubTreeNodeConfigStr("water:{5},air"));
        }

        [Fact]
        public void AlgoHelper_FindsOutliersAveragesAndHashesPasswords()
        {
            // Only the value 10, at index 4, is flagged among values near 1.
            Assert.Equal(new List<int> { 4 }, AlgoHelper.DistanceOutlierDetection(new List<double> { 1, 1.1, 0.9, 1.05, 10 }, 0.5, 0.5));
            // When nothing is flagged the result is null, not an empty list. This holds both for
            // three close values and for just two values.
            Assert.Null(AlgoHelper.DistanceOutlierDetection(new List<double> { 1, 1.1, 0.9 }, 0.5, 0.5));
            Assert.Null(AlgoHelper.DistanceOutlierDetection(new List<double> { 1, 10 }, 0.5, 0.5));
            // (1 + 2 + 3 + 4) / 4 gives 2.5.
            Assert.Equal(2.5, AlgoHelper.CalcMean(new List<double> { 1, 2, 3, 4 }));
            Assert.Equal("7cc2e89aa00b3285f65fa1d91b006bef", AlgoHelper.EncryptPassword("abc"));
        }

        /// <summary>
        /// Records every item it is handed and refuses an empty string, so a traversal stops at the
        /// first empty item.
        /// </summary>
        private class StopAtEmpty : ListTraverser<string>
        {
            public readonly List<string> Processed = new List<string>();

            public StopAtEmpty(List<string> list)
                : base(list)
            {
            }

            protected override bool ProcessItem(string item)
            {
                Processed.Add(item);
                return item.Length > 0;
            }
        }

        [Fact]
        public void Iterators_WalkListsAndTablesAndTheTraverserStopsAtARefusedItem()
        {
            var iterator = new ListIterator<string>(new List<string> { "a", "b" });
            var seen = new List<string>();
            for (iterator.First(); !iterator.IsDone(); iterator.Next())
            {
                seen.Add(iterator.CurrentItem());
            }
            Assert.Equal(new[] { "a", "b" }, seen);
            // Once IsDone is true, CurrentItem throws rather than giving a default value.
            Assert.Throws<IndexOutOfRangeException>(() => iterator.CurrentItem());

            var table = new DataTable();
            table.Columns.Add("N", typeof(int));
            table.Rows.Add(1);
            table.Rows.Add(2);
            var rows = new DataTableIterator(table);
            rows.First();
            // With two rows, IsLast is false on the first row and true on the second. One more
            // Next then makes IsDone true.
            Assert.False(rows.IsLast());
            rows.Next();
            Assert.True(rows.IsLast());
            Assert.Equal(2, rows.CurrentItem()["N"]);
            rows.Next();
            Assert.True(rows.IsDone());

            var traverser = new StopAtEmpty(new List<string> { "x", "", "y" });
            // The refused empty item ends the walk with false, so y is never processed.
            Assert.False(traverser.Traverse());
            Assert.Equal(new[] { "x", "" }, traverser.Processed);
            Assert.True(new StopAtEmpty(new List<string> { "x", "y" }).Traverse());
        }

        [Fact]
        public void PropertyNodeItem_AddsAndRemovesChildren()
        {
            var root = new PropertyNodeItem();
            var child = new PropertyNodeItem { Name = "child" };
            root.Add(child);
            // Assert.Single returns the sole child, which must be the very instance added.
            Assert.Same(child, Assert.Single(root.Children));
            root.Remove(child);
            Assert.Empty(root.Children);
        }

        [Fact]
        public void ServiceEvent_RaisesEverySubscriberAsynchronously()
        {
            var first = new ManualResetEvent(false);
            var second = new ManualResetEvent(false);
            ServiceEvent.Action firstHandler = () => first.Set();
            ServiceEvent.Action secondHandler = () => second.Set();
            // ServiceEvent is a shared singleton, so both handlers are removed in finally to keep
            // them out of other tests.
            ServiceEvent.Instance().Action1 += firstHandler;
            ServiceEvent.Instance().Action1 += secondHandler;
            try
            {
                ServiceEvent.Instance().OnAction();
                Assert.True(WaitHandle.WaitAll(new WaitHandle[] { first, second }, 5000));
            }
            finally
            {
                ServiceEvent.Instance().Action1 -= firstHandler;
                ServiceEvent.Instance().Action1 -= secondHandler;
            }
        }

        [Fact]
        public void BaseTimer_CallsItsHandlerUntilStopped()
        {
            // An interval of 0 is rejected at construction.
            Assert.Throws<ArgumentException>(() => new BaseTimer(0, () => { }));
            int ticks = 0;
            using (var timer = new BaseTimer(20, () => Interlocked.Increment(ref ticks)))
            {
                timer.Start();
                Assert.True(timer.IsRunning);
                Assert.True(SpinWait.SpinUntil(() => ticks >= 2, 5000));
                timer.Stop();
                Assert.False(timer.IsRunning);
                // The first pause lets any tick already under way finish. With a 20 ms interval,
                // the next 200 ms would bring about ten more ticks if Stop had not worked.
                Thread.Sleep(100);
                int stoppedAt = ticks;
                Thread.Sleep(200);
                Assert.Equal(stoppedAt, ticks);
            }
        }

        [Fact]
        public void AsyncWork_RunsTheWorkThenTheCompletion()
        {
            var completed = new ManualResetEvent(false);
            object result = null;
            // The work sets e.Result to 42 and the completion reads it back, which shows the
            // result passes from the work to the completion.
            var work = new AsyncWork((s, e) => e.Result = 42, (s, e) => { result = e.Result; completed.Set(); });
            work.Start();
            Assert.True(completed.WaitOne(5000));
            Assert.Equal(42, result);
        }
    }
}
