/*
 * Checks the ServerDiagnostics logger by writing uniquely tagged messages and searching the log
 * file for them. It also checks the name GetMethodName reports for the calling method.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ServerDiagnostics;
using Xunit;

namespace PackageServer.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Opens the log with FileShare.ReadWrite so it can be read while the logger keeps it open.
        /// Splitting on '\n' may leave a trailing '\r', which the Contains checks ignore.
        /// </summary>
        private static string[] ReadLogLines(string text)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "logs", "PackageServer.log");
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd().Split('\n').Where(line => line.Contains(text)).ToArray();
            }
        }

        [Fact]
        public void TraceInfoWritesPaddedCategory()
        {
            // A fresh GUID makes the message unique, so the lines found belong to this call only.
            var message = Guid.NewGuid().ToString();
            Logger.TraceInfo(Logger.Categories.Packages, message);

            var line = Assert.Single(ReadLogLines(message));
            // The category is expected padded to a fixed width before the separator.
            Assert.Contains(" INFO  Packages                  | " + message, line);
        }

        [Fact]
        public void TraceOffWritesNothing()
        {
            var message = Guid.NewGuid().ToString();
            Logger.Trace(TraceLevel.Off, "Packages", message);

            // A message traced at TraceLevel.Off must not reach the file at all.
            Assert.Empty(ReadLogLines(message));
        }

        [Fact]
        public void PublishExceptionWritesMessageAtError()
        {
            var message = Guid.NewGuid().ToString();
            Logger.PublishException(new InvalidOperationException(message));

            Assert.Contains(" ERROR Exception                 | " + message, Assert.Single(ReadLogLines(message)));
        }

        [Fact]
        public void GetMethodNameNamesCallingTypeAndMethod()
        {
            Assert.Equal("LoggerTests.GetMethodNameNamesCallingTypeAndMethod", Logger.GetMethodName(this));
        }

        [Fact]
        public async Task GetMethodNameNamesCallingAsyncMethod()
        {
            // The expected name is the async method's own name, checked before the await.
            Assert.Equal("LoggerTests.GetMethodNameNamesCallingAsyncMethod", Logger.GetMethodName(this));
            await Task.Yield();
        }
    }
}
