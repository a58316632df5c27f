/*
 * Runs SqlMethods against the database of the SqlServerStandIn class fixture, which xUnit creates
 * once and shares among this class's tests. The constructor points the SqlMethods singleton at
 * that database before each test. One test runs a script file and a text statement, then reads
 * values back; the other expects a missing file to be refused.
 */
using System.Data.SqlClient;
using System.IO;
using KInstallNet.Common;
using Tests.Shared;
using Xunit;

namespace KInstallNet.Tests
{
    public class SqlTests : IClassFixture<SqlServerStandIn>
    {
        readonly SqlServerStandIn db;

        public SqlTests(SqlServerStandIn db)
        {
            this.db = db;
            // SqlMethods.Instance is shared, so its connection builder is reset for each test
            // instance.
            SqlMethods.Instance.ConnStringBuilder = new SqlConnectionStringBuilder(db.ConnectionString);
        }

        [Fact]
        public void SqlMethods_RunsASqlFileAndSqlText()
        {
            string file = Path.GetTempFileName();
            // Two statements on separate lines: the table is created and the first row is inserted
            // from the file.
            File.WriteAllText(file, "CREATE TABLE kinstallTest (id int NOT NULL, name varchar(50) NULL);\nINSERT INTO kinstallTest (id, name) VALUES (1, 'file');\n");
            SqlMethods.Instance.ExecuteSqlFile(file);
            SqlMethods.Instance.ExecuteSql("INSERT INTO kinstallTest (id, name) VALUES (2, 'text')");
            // A count of 2 shows that both the file's insert and the text insert landed.
            Assert.Equal(2, SqlMethods.Instance.GetSqlValue("SELECT COUNT(*) FROM kinstallTest"));
            Assert.Equal("file", SqlMethods.Instance.GetSqlValue("SELECT name FROM kinstallTest WHERE id = 1"));
            File.Delete(file);
        }

        [Fact]
        public void SqlMethods_ExecuteSqlFile_RefusesAMissingFile()
        {
            // A path that does not exist must throw ArgumentException.
            Assert.Throws<System.ArgumentException>(() => SqlMethods.Instance.ExecuteSqlFile("/no/such/file.sql"));
        }
    }
}
