/*
 * Tests DataRepositoryService against SqlServerStandIn, which records each command's text and
 * parameters and replies through its Answer delegate. Each test gets a new folder and recorder
 * from the constructor. It sets Answer to shape the replies, calls one service method, and checks
 * the return value, the recorded Commands in order, or the log text. Dispose deletes the folder
 * after every test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Fennotra.WebserverSetup.Shared.DBRepository;
using Fennotra.WebserverSetup.Shared.Services;
using Stubs;
using Xunit;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    public class DataRepositoryServiceTests : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();
        private readonly SqlServerStandIn _sql = new SqlServerStandIn();
        private readonly DataRepositoryService _service;

        public DataRepositoryServiceTests()
        {
            // The recorder is the handler's connection factory, so every command the service sends
            // ends up in _sql.Commands.
            var handler = new DataRepositoryHandler(_sql, new WSDataReaderHandlerUtility(), _folder.Log);
            _service = new DataRepositoryService(handler, new HostingSystem(), _folder.Log);
        }

        public void Dispose() => _folder.Dispose();

        [Fact]
        public void ZzProfileUpdatesExistingRowsAndInsertsNewOnes()
        {
            // Only the UPDATE for EBI reports an affected row; every other UPDATE reports 0, and
            // the test expects that name to be inserted.
            _sql.Answer = c => c.Text.StartsWith("UPDATE") && (string)c.Parameters["@Name"] == "EBI" ? 1 : 0;
            var profile = new SortedDictionary<string, string> { ["EBI"] = "1", ["JD"] = "0", ["IsValid"] = "true", ["Message"] = "m", ["MfaSingleSignOn"] = "x" };

            _service.UpdateZzProfile(profile, "8080");

            Assert.Contains("CREATE TABLE [dbo].[zzProfile]", _sql.Commands[0].Text);
            var inserted = _sql.Commands.Where(c => c.Text.StartsWith("INSERT")).Select(c => (string)c.Parameters["@Name"]).ToList();
            // JD is inserted because its UPDATE hit no row, and the service adds three rows of its
            // own. EBI is not inserted because its UPDATE reported one row; IsValid, Message and
            // MfaSingleSignOn are not inserted either.
            Assert.Equal(new[] { "FennotraServer", "FennotraServerUrl", "HTTPPort", "JD" }, inserted.OrderBy(n => n));
            // Skip(1) drops the CREATE TABLE command, which has no @Name parameter, so the
            // dictionary indexer would throw on it.
            var names = _sql.Commands.Skip(1).Select(c => (string)c.Parameters["@Name"]).ToList();
            Assert.DoesNotContain("IsValid", names);
            Assert.DoesNotContain("MfaSingleSignOn", names);
            Assert.Equal("8080", _sql.Commands.Skip(1).First(c => (string)c.Parameters["@Name"] == "HTTPPort").Parameters["@Value"]);
        }

        [Fact]
        public void ScriptFileRunsInGoBatches()
        {
            var script = _folder.Combine("a.sql");
            // GO lines split the batches whatever their case. The blank line and the lack of a
            // final GO must yield neither an empty batch nor a lost one.
            File.WriteAllText(script, "CREATE TABLE t(a int)\r\ngo\r\n\r\nINSERT t VALUES(1)\r\nGO\r\nSELECT 1");

            Assert.True(_service.ExecSqlScripts(script));

            // Each batch comes back with its lines ended by \n whatever the file used, so CREATE
            // TABLE t(a int)\r\n becomes CREATE TABLE t(a int)\n.
            Assert.Equal(new[] { "CREATE TABLE t(a int)\n", "INSERT t VALUES(1)\n", "SELECT 1\n" }, _sql.Commands.Select(c => c.Text));
        }

        [Fact]
        public void ScriptErrorsAndMissingFilesGiveFalse()
        {
            var script = _folder.Combine("b.sql");
            File.WriteAllText(script, "SELECT 1");
            _sql.Answer = c => throw new InvalidOperationException("syntax");

            Assert.False(_service.ExecSqlScripts(script));
            Assert.False(_service.ExecSqlScripts(_folder.Combine("missing.sql")));
            // Only one command is recorded. The failing script stops after its single batch, and
            // the missing file runs nothing; it logs "is not exist" instead.
            Assert.Single(_sql.Commands);
            Assert.Contains("missing.sql is not exist", _folder.LogText);
        }

        [Fact]
        public void DatabasesAreReadFromTheOutputColumn()
        {
            var table = new DataTable();
            table.Columns.Add("output");
            table.Rows.Add("Sales");
            // The DBNull row is expected to be skipped, leaving the two names in row order.
            table.Rows.Add(DBNull.Value);
            table.Rows.Add("HR");
            _sql.Answer = c => table;

            Assert.Equal(new[] { "Sales", "HR" }, _service.GetDatabases());
        }

        [Fact]
        public void SqlVersionIsParsedAndNullOnError()
        {
            _sql.Answer = c => "15.0.2000.5";
            Assert.Equal(new Version(15, 0, 2000, 5), _service.GetSqlVersion());

            // A DBNull scalar makes GetSqlVersion return null rather than throw.
            _sql.Answer = c => DBNull.Value;
            Assert.Null(_service.GetSqlVersion());
        }

        [Fact]
        public void AppSqlUserGetsAGeneratedPasswordWhenNoneIsGiven()
        {
            // The db_id check answers DBNull, and every other command reports 3 rows.
            _sql.Answer = c => c.Text.Contains("db_id") ? (object)DBNull.Value : 3;

            // A blank password makes the service generate one 14 characters long, and a null
            // database makes master the default database. The asserts below expect exactly two
            // commands.
            var password = _service.CreateFennotraAppSqlUser("jonasapp", " ", "db_FennotraAppExecutor", null);

            Assert.Equal(14, password.Length);
            var create = _sql.Commands[0];
            Assert.Equal(password, create.Parameters["@password"]);
            Assert.Equal("master", create.Parameters["@defaultDataBase"]);
            Assert.Equal(2, _sql.Commands.Count);

            // No schema holds a user table yet: no rows are reported, but the login has the password.
            _sql.Answer = c => -1;
            Assert.Equal("given", _service.CreateFennotraAppSqlUser("jonasapp", "given", "role", "db"));

            // Any exception from the SQL side makes the method return an empty string instead of a
            // password.
            _sql.Answer = c => throw new InvalidOperationException("login failed");
            Assert.Equal("", _service.CreateFennotraAppSqlUser("jonasapp", "given", "role", "db"));
        }

        [Fact]
        public void NonSqlQueryReportsAffectedRows()
        {
            _sql.Answer = c => 0;
            // The result is true only when rows are affected, so 0 gives false even for a
            // statement such as ALTER DATABASE.
            Assert.False(_service.ExecuteNonSqlQuery("ALTER DATABASE [x] SET COMPATIBILITY_LEVEL = 150"));

            _sql.Answer = c => 1;
            // The dictionary's keys become the parameter names and its values the parameter
            // values.
            Assert.True(_service.ExecuteNonSqlQuery("UPDATE t SET a=@a", new Dictionary<string, string> { ["@a"] = "1" }));
            Assert.Equal("1", _sql.Commands.Last().Parameters["@a"]);
        }
    }
}
