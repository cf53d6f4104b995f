/*
 * Integration tests that run the merge tool under mono in a fresh temporary folder holding only
 * the exe and SQLite databases built with the sqlite3 command line. Each test instance creates its
 * own folder in the constructor and deletes it with everything in it in Dispose. Run is the one
 * process helper, and Sql and MergeTool wrap it for sqlite3 and mono. The tests check merged rows,
 * the Merged folder and renamed base, and that a failing run leaves the databases in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace SQLite_MergeTool.Tests
{
    /// <summary>
    /// Runs SQLite_MergeTool.exe with mono as a user does: the exe alone in a folder of databases,
    /// standard input closed. Databases are made and read with the sqlite3 command.
    /// </summary>
    public class MergeToolTests : IDisposable
    {
        /// <summary>
        /// Every key is an autoincrement integer, and references are *_Id columns, including
        /// MRequests.Patient_Id, whose name does not match a table.
        /// </summary>
        const string Schema = @"
            CREATE TABLE MPatients (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT);
            CREATE TABLE MOrders (Id INTEGER PRIMARY KEY AUTOINCREMENT, MPatient_Id INTEGER, Text TEXT);
            CREATE TABLE MOrderAttachments (Id INTEGER PRIMARY KEY AUTOINCREMENT, MOrder_Id INTEGER, File TEXT);
            CREATE TABLE MOrderResults (Id INTEGER PRIMARY KEY AUTOINCREMENT, MOrder_Id INTEGER, Value TEXT);
            CREATE TABLE MRequests (Id INTEGER PRIMARY KEY AUTOINCREMENT, Patient_Id INTEGER, MOrderResult_Id INTEGER, Note TEXT);";

        /// <summary>
        /// The GUID in "N" format is 32 hex digits without dashes, so each test instance gets a
        /// distinct folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "mergetool-" + Guid.NewGuid().ToString("N"));

        public MergeToolTests()
        {
            Directory.CreateDirectory(dir);
            // Only the exe is copied, so the tool has to supply its own interop library, which the
            // first test checks by planting a stale one.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLite_MergeTool.exe");
            File.Copy(exe, Path.Combine(dir, "SQLite_MergeTool.exe"));
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Returns standard output followed by standard error and fails the test if the process
        /// runs longer than 60 seconds.
        /// </summary>
        static string Run(string workDir, string fileName, string arguments, string input, out int exitCode)
        {
            var info = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = workDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(info))
            {
                // Closing input after writing makes the child see end of input at once, as a user
                // with closed standard input would.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Standard error is drained asynchronously while standard output is read, so a
                // full error pipe cannot block the child and hang the read.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), fileName + " did not end");
                exitCode = process.ExitCode;
                return output + error.Result;
            }
        }

        string Sql(string db, string sql)
        {
            int exitCode;
            string output = Run(dir, "sqlite3", db, sql, out exitCode);
            Assert.True(exitCode == 0, output);
            // Removing carriage returns lets results be compared with strings joined by "\n".
            return output.Trim().Replace("\r", "");
        }

        string MergeTool(out int exitCode)
        {
            return Run(dir, "mono", "SQLite_MergeTool.exe", "", out exitCode);
        }

        // Each file holds the same old keys, a NULL key and a chain patient - order - result - request.
        void MakeDatabase(string name)
        {
            // Every text value ends in the file name, so after merging each row shows which source
            // it came from.
            Sql(name + ".db", Schema + string.Format(@"
                INSERT INTO MPatients VALUES (5, 'P-{0}'), (7, 'Q-{0}');
                INSERT INTO MOrders VALUES (3, 7, 'O-{0}'), (4, NULL, 'L-{0}');
                INSERT INTO MOrderAttachments VALUES (1, 3, 'A-{0}');
                INSERT INTO MOrderResults VALUES (9, 3, 'R-{0}');
                INSERT INTO MRequests VALUES (2, 5, 9, 'N-{0}');", name));
        }

        [Fact]
        public void MergesEveryDatabaseIntoTheFirstFromTheExeAlone()
        {
            MakeDatabase("a");
            MakeDatabase("b");
            // The tool must overwrite this file with a native ELF library.
            File.WriteAllText(Path.Combine(dir, "SQLite.Interop.dll"), "stale");

            int exitCode;
            string output = MergeTool(out exitCode);

            Assert.True(exitCode == 0, output);
            Assert.Contains("erfolgreich gemerged", output);
            Assert.StartsWith("\x7f" + "ELF", File.ReadAllText(Path.Combine(dir, "SQLite.Interop.dll")));
            string merged = Path.GetFileName(Directory.GetFiles(dir, "*.db").Single());
            // Eight digits, an underscore, six digits and two underscores make 17 characters
            // before the base name, which Substring(17) strips, leaving "a.db" or "b.db".
            Assert.Matches(@"^\d{8}_\d{6}__[ab]\.db$", merged);
            string baseName = merged.Substring(17);
            Assert.Equal(new[] { "a.db", "b.db" }, Directory.GetFiles(Path.Combine(dir, "Merged")).Select(Path.GetFileName).OrderBy(x => x));
            // The base copy in Merged still has only its own 2 patients, so it was copied before
            // rows were added.
            Assert.Equal("2", Sql(Path.Combine("Merged", baseName), "SELECT count(*) FROM MPatients;"));

            // After renumbering, each reference must still reach the row from the same file, such
            // as attachment A-b to order O-b, and order L-x keeps its NULL patient, which typeof
            // reports as "null".
            Assert.Equal(string.Join("\n",
                "A|A-a|O-a", "A|A-b|O-b",
                "N|N-a|P-a/R-a", "N|N-b|P-b/R-b",
                "O|L-a|null", "O|L-b|null", "O|O-a|Q-a", "O|O-b|Q-b",
                "R|R-a|O-a", "R|R-b|O-b"),
                Sql(merged, @"
                    SELECT 'A', a.File, o.Text FROM MOrderAttachments a JOIN MOrders o ON o.Id = a.MOrder_Id
                    UNION ALL SELECT 'N', q.Note, p.Name || '/' || r.Value FROM MRequests q
                        JOIN MPatients p ON p.Id = q.Patient_Id JOIN MOrderResults r ON r.Id = q.MOrderResult_Id
                    UNION ALL SELECT 'O', o.Text, coalesce(p.Name, typeof(o.MPatient_Id)) FROM MOrders o
                        LEFT JOIN MPatients p ON p.Id = o.MPatient_Id
                    UNION ALL SELECT 'R', r.Value, o.Text FROM MOrderResults r JOIN MOrders o ON o.Id = r.MOrder_Id
                    ORDER BY 1, 2;"));
        }

        [Fact]
        public void LeavesASingleDatabaseAsItIs()
        {
            MakeDatabase("only");
            // Comparing bytes shows the file was neither rewritten nor renamed.
            byte[] before = File.ReadAllBytes(Path.Combine(dir, "only.db"));

            int exitCode;
            string output = MergeTool(out exitCode);

            Assert.Equal(0, exitCode);
            Assert.Contains("Merge nicht erforderlich", output);
            Assert.Equal(before, File.ReadAllBytes(Path.Combine(dir, "only.db")));
            Assert.False(Directory.Exists(Path.Combine(dir, "Merged")));
        }

        // A non-null key whose row was not copied, or an *_Id column that has no map, stops the
        // run before the source is moved and before the base is renamed.
        [Theory]
        [InlineData("INSERT INTO MOrders VALUES (3, 42, 'orphan');", "KeyNotFoundException")]
        [InlineData("ALTER TABLE MPatients ADD COLUMN Device_Id INTEGER; INSERT INTO MPatients VALUES (1, 'P', 6);", "No new Value for foreignkey found!")]
        public void StopsOnAForeignKeyWithoutNewValue(string rows, string error)
        {
            // Both files get the same faulty rows: an order pointing to patient 42, which does not
            // exist, or a Device_Id column that no table maps.
            Sql("a.db", Schema + rows);
            Sql("b.db", Schema + rows);

            int exitCode;
            string output = MergeTool(out exitCode);

            Assert.NotEqual(0, exitCode);
            Assert.Contains(error, output);
            // Neither database was renamed or moved away.
            Assert.Equal(new[] { "a.db", "b.db" }, Directory.GetFiles(dir, "*.db").Select(Path.GetFileName).OrderBy(x => x));
            // Merged holds one file, not both sources.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "Merged")));
        }
    }
}
