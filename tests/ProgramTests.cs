/*
 * Each test runs Program.Main in a fresh temporary folder that holds copies of appinfo.tz and
 * CustomerTimeSlots.xml, capturing Console output in string writers and restoring the working
 * folder afterwards. The one-argument Run asserts exit code 0 and turns CRLF into LF, so the
 * expected strings use "\n". The out-parameter Run serves tests that expect a failing exit code.
 */
using System;
using System.IO;
using Xunit;

namespace TimeViewer.Tests
{
    /// <summary>
    /// Runs Program as a user would, in a new folder holding copies of the shipped data files. The
    /// working folder, Console and Communicator's key are process-wide, so all tests stay in this class.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random folder.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string startFolder = Environment.CurrentDirectory;

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            // Copies from the test output folder give every test the shipped data, untouched by
            // earlier tests.
            foreach (string file in new[] { "appinfo.tz", "CustomerTimeSlots.xml" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file));
            // Relative paths such as CustomerTimeSlots.xml, cmdkey.txt and mstsc.txt then resolve
            // inside this folder.
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            // The working folder is moved out first, because a folder that is the current
            // directory may fail to delete on Windows.
            Environment.CurrentDirectory = startFolder;
            Directory.Delete(folder, true);
        }

        static int Run(out string output, out string error, params string[] args)
        {
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            StringWriter outWriter = new StringWriter(), errorWriter = new StringWriter();
            Console.SetOut(outWriter);
            Console.SetError(errorWriter);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                output = outWriter.ToString();
                error = errorWriter.ToString();
            }
        }

        static string Run(params string[] args)
        {
            string output, error;
            // The captured error text becomes the assertion message, so a failing command shows
            // why.
            Assert.True(Run(out output, out error, args) == 0, error);
            return output.Replace("\r\n", "\n");
        }

        [Fact]
        public void AddThenListShowsCustomersWithTheirLoginsAndSavesThemEncrypted()
        {
            Run("add", "Acme", "Europe/Berlin", "W. Europe Standard Time", "10.0.0.5", "admin", "secret", "10.0.0.6", "backup", "hidden");
            Run("add", "Globex", "Asia/Tokyo", "Tokyo Standard Time");

            Assert.Equal(
                "Acme\tEurope/Berlin\tW. Europe Standard Time\n\t10.0.0.5\tadmin\n\t10.0.0.6\tbackup\n" +
                "Globex\tAsia/Tokyo\tTokyo Standard Time\n",
                Run("list"));
            // Neither customer name appearing in the raw file shows the list is not saved as plain
            // text.
            string saved = File.ReadAllText("CustomerTimeSlots.xml");
            Assert.DoesNotContain("Acme", saved);
            Assert.DoesNotContain("Globex", saved);
        }

        [Fact]
        public void UpdateRenamesCustomerAndReplacesItsLogins()
        {
            Run("add", "Acme", "Europe/Berlin", "W. Europe Standard Time", "10.0.0.5", "admin", "secret");
            Run("update", "Acme", "Acme Corp", "Europe/Paris", "Romance Standard Time", "10.0.0.7", "root", "other");

            Assert.Equal("Acme Corp\tEurope/Paris\tRomance Standard Time\n\t10.0.0.7\troot\n", Run("list"));
        }

        [Fact]
        public void DeleteRemovesEveryEntryOfThatNameAndKeepsTheRest()
        {
            Run("add", "Acme", "Europe/Berlin", "W. Europe Standard Time");
            Run("add", "Globex", "Asia/Tokyo", "Tokyo Standard Time");
            // This makes two entries named Acme, and the delete below removes both.
            Run("add", "Acme", "Europe/Paris", "Romance Standard Time");
            Run("delete", "Acme");

            Assert.Equal("Globex\tAsia/Tokyo\tTokyo Standard Time\n", Run("list"));
        }

        [Fact]
        public void ConnectStoresTheLoginUnchangedBeforeOpeningTheRemoteDesktop()
        {
            // This walks up from the output folder to the first one containing "stubs" and points
            // SystemRoot there, so connect runs the stub programs whose files are checked below.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
                stubs = Path.GetDirectoryName(stubs.TrimEnd(Path.DirectorySeparatorChar));
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(stubs, "stubs"));
            // The space, backslashes and quote check that the login reaches cmdkey exactly as
            // typed.
            Run("add", "Acme", "Europe/Berlin", "W. Europe Standard Time", "10.0.0.5", "ad min", "se\\c\"ret\\");
            Run("connect", "Acme", "10.0.0.5");

            Assert.Equal("TERMSRV/10.0.0.5\tad min\tse\\c\"ret\\\n", File.ReadAllText("cmdkey.txt"));
            // Nothing awaits mstsc, so wait for its line.
            for (int i = 0; i < 100 && !(File.Exists("mstsc.txt") && File.ReadAllText("mstsc.txt").EndsWith("\n")); i++)
                System.Threading.Thread.Sleep(100);
            // The loop above polls up to 100 times at 100 ms, about 10 seconds, for a line that
            // ends in a newline.
            Assert.Equal("server 10.0.0.5, full screen yes, user ad min\n", File.ReadAllText("mstsc.txt"));
        }

        [Fact]
        public void WrongArgumentsPrintUsageAndChangeNothing()
        {
            string output, error;
            // Six args leave two values after the zone name, (6-4)%3 = 2, so the usage text is
            // printed.
            Assert.Equal(1, Run(out output, out error, "add", "Acme", "Europe/Berlin", "W. Europe Standard Time", "10.0.0.5", "admin"));
            Assert.StartsWith("usage:", output);
            // An empty list also shows that the shipped data file holds no customers.
            Assert.Equal("", Run("list"));
        }

        [Fact]
        public void FailuresGoToStandardErrorWithExitCodeOne()
        {
            string output, error;
            Run("add", "Acme", "Europe/Berlin", "W. Europe Standard Time", "10.0.0.5", "admin", "secret");

            Assert.Equal(1, Run(out output, out error, "connect", "Acme", "10.9.9.9"));
            Assert.Contains("Acme has no remote desktop login for 10.9.9.9", error);
            // No ACLs under Mono, and no such account on Windows: grant reports why it failed.
            Assert.Equal(1, Run(out output, out error, "grant"));
            // Only the presence of error text is checked, because the cause differs by platform.
            Assert.NotEqual("", error.Trim());
        }
    }
}
