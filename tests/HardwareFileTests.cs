/*
 * Tests CreateHardwareFile against a generator script copied from stubs/hidgen into a fresh temp
 * folder. The folder also holds a leftover.data file. The first call must report Base64 content
 * with a machine-id line, which the leftover file lacks. A call with a missing script path must
 * still report exactly once, with empty content.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace SupportLib.Tests
{
    public class HardwareFileTests
    {
        [Fact]
        public void CreateHardwareFileReportsTheGeneratorsNewFile()
        {
            string stub = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent folders from the test output directory until it reaches the one that
            // holds the generator stub.
            while (!File.Exists(Path.Combine(stub, "stubs", "hidgen", "hidgen.sh")))
            {
                stub = Path.GetDirectoryName(stub.TrimEnd('/'));
            }
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            try
            {
                string generator = Path.Combine(folder, "hidgen.sh");
                File.Copy(Path.Combine(stub, "stubs", "hidgen", "hidgen.sh"), generator);
                File.WriteAllText(Path.Combine(folder, "leftover.data"), "leftover");
                var reports = new StringBuilder();
                var operations = new UserOperations { CreateHardwareFileDone = content => reports.Append(content).Append('|') };

                operations.CreateHardwareFile(generator);
                // Each callback appends its content plus '|', so one call leaves "content|" and
                // trimming gives the Base64 text.
                string content64 = reports.ToString().TrimEnd('|');
                Assert.Contains("machine-id: ", Encoding.UTF8.GetString(Convert.FromBase64String(content64)));

                reports.Clear();
                operations.CreateHardwareFile(Path.Combine(folder, "missing", "hidgen.sh"));
                // A lone "|" means one callback with empty or null content, since appending null
                // adds nothing.
                Assert.Equal("|", reports.ToString());
            }
            finally
            {
                // The temp folder and the copied script are removed even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }
    }
}
