using System.IO;
using Obnodex.Core.Logging;
using Xunit;

namespace Obnodex.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void SaveDiagnosticCanListTheLogFolderBeforeAnythingIsLogged()
        {
            // Help > Save Diagnostic lists this folder; the sinks make it only on their first write.
            Assert.NotNull(new DirectoryInfo(Logger.LogLocation).GetFiles());
        }
    }
}
