/*
 * Shows that AppConnectionStore writes the last address and port to Settings/AppConnection.xml
 * under the base directory, where a newly built store reads them back. Also shows that ConfigIoLog
 * keeps the latest failure and still notifies subscribers when one of them throws.
 */
using System;
using System.IO;
using JalviNor.Controller;
using Xunit;

namespace JalviNor.Tests.Controller
{
    public class ConfigStoreTests
    {
        [Fact]
        public void AppConnectionStore_SavedAddressIsLoadedByTheNextStart()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings", "AppConnection.xml");
            try
            {
                // Save writes the file the fresh store reads. The finally block deletes it so
                // later runs start without a saved connection.
                AppConnectionStore.Instance.Save("10.0.0.7", 701);
                // A fresh store reads what the last run saved, as the next program start would.
                var next = (AppConnectionStore)Activator.CreateInstance(typeof(AppConnectionStore), nonPublic: true);
                Assert.True(next.HasLastConnection);
                Assert.Equal("10.0.0.7", next.LastIpAddress);
                Assert.Equal(701, next.LastPort);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ConfigIoLog_KeepsTheLastFailure_AndAThrowingSubscriberDoesNotStopTheReport()
        {
            var seen = 0;
            Action<ConfigIoOperation, string, Exception> thrower = (o, p, e) => throw new InvalidOperationException("subscriber");
            Action<ConfigIoOperation, string, Exception> counter = (o, p, e) => seen++;
            // Failed is static, so both handlers are removed in the finally block to keep them out
            // of other tests.
            ConfigIoLog.Failed += counter;
            ConfigIoLog.Failed += thrower;
            try
            {
                ConfigIoLog.Report(ConfigIoOperation.Load, "a.xml", new IOException("first"));
                ConfigIoLog.Report(ConfigIoOperation.Save, "b.xml", new IOException("second"));
                // The count reaches 2 only if the first Report returned normally despite the
                // throwing subscriber.
                Assert.Equal(2, seen);
                // LastFailure holds only the latest report, so the second one replaces the first.
                Assert.Equal(ConfigIoOperation.Save, ConfigIoLog.LastFailure.Operation);
                Assert.Equal("b.xml", ConfigIoLog.LastFailure.Path);
                Assert.Equal("second", ConfigIoLog.LastFailure.Error.Message);
            }
            finally
            {
                ConfigIoLog.Failed -= counter;
                ConfigIoLog.Failed -= thrower;
            }
        }
    }
}
