using System;
using System.Data;
using System.Data.SqlClient;
using Pridavex.Utility.ConnectionString;
using Tests.Shared;
using Valtania.DB.SQL;
using Xunit;

namespace SOLMEZA.WebLib.Tests.Libraries
{
    public class SqlLayerTests : IClassFixture<SqlServerStandIn>
    {
        public enum Color { Red = 1, Green = 2 }

        public SqlLayerTests(SqlServerStandIn db)
        {
            ConnectionFactory.ConnectionString = db.ConnectionString;
            db.Execute(@"IF NOT EXISTS (SELECT * FROM sysobjects WHERE id = OBJECT_ID('step1Item'))
                CREATE TABLE step1Item (id int IDENTITY(1,1) PRIMARY KEY, name nvarchar(50) NULL, made datetime NULL,
                    color int NULL, flag bit NULL, guid uniqueidentifier NULL)");
        }

        [Fact]
        public void ScalarOperationConvertsResultsAndNulls()
        {
            int id = SQLClientExecute.ScalarOperation<int>(
                "INSERT INTO step1Item (name, made, color, flag, guid) VALUES (@name, @made, @color, @flag, @guid); SELECT SCOPE_IDENTITY()",
                new SQLParams { { "name", "first" }, { "made", null }, { "color", Color.Green }, { "flag", true }, { "guid", null } });
            Assert.True(id > 0);

            SQLParams p = new SQLParams().Add("id", id);
            Assert.Equal("first", SQLClientExecute.ScalarOperation<string>("SELECT name FROM step1Item WHERE id = @id", p));
            Assert.Equal(Color.Green, SQLClientExecute.ScalarOperation<Color>("SELECT color FROM step1Item WHERE id = @id", p));
            Assert.Equal(2u, SQLClientExecute.ScalarOperation<uint>("SELECT color FROM step1Item WHERE id = @id", p));
            Assert.True(SQLClientExecute.ScalarOperation<bool>("SELECT flag FROM step1Item WHERE id = @id", p));
            Assert.Equal(DBNull.Value, SQLClientExecute.ScalarOperation("SELECT made FROM step1Item WHERE id = @id", p));
            Assert.Equal(DateTime.MinValue, SQLClientExecute.ScalarOperation<DateTime>("SELECT made FROM step1Item WHERE id = @id", p));
            Assert.Null(SQLClientExecute.ScalarOperation<Guid?>("SELECT guid FROM step1Item WHERE id = @id", p));
            Assert.Null(SQLClientExecute.ScalarOperation<string>("SELECT name FROM step1Item WHERE id = -1"));
            Assert.Equal(0, SQLClientExecute.ScalarOperation<int>("DELETE FROM step1Item WHERE id = -1"));
        }

        [Fact]
        public void ReaderOperationReadsAllRowsBeforeItsCallbackRunsSql()
        {
            SQLClientExecute.NonQueryOperation("INSERT INTO step1Item (name) VALUES ('reader 1'); INSERT INTO step1Item (name) VALUES ('reader 2')");

            int calls = 0;
            SQLClientExecute.ReaderOperation("SELECT id, name FROM step1Item WHERE name LIKE 'reader%'", null, row =>
            {
                ++calls;
                SQLClientExecute.NonQueryOperation("UPDATE step1Item SET name = @name WHERE id = @id",
                    new SQLParams { { "name", "seen " + row["name"] }, { "id", row["id"] } });
            });

            Assert.Equal(2, calls);
            DataTable seen = SQLClientExecute.FillOperation("SELECT name FROM step1Item WHERE name LIKE @pattern ORDER BY name", new SQLParams { { "pattern", "seen reader%" } });
            Assert.Equal(new[] { "seen reader 1", "seen reader 2" }, new[] { (string)seen.Rows[0]["name"], (string)seen.Rows[1]["name"] });
        }

        [Fact]
        public void FailingStatementThrowsAndRollsBackItsBatch()
        {
            SQLClientExecuteException e = Assert.Throws<SQLClientExecuteException>(() => SQLClientExecute.NonQueryOperation(
                "INSERT INTO step1Item (name) VALUES ('rolled back'); INSERT INTO step1NoSuchTable (name) VALUES ('x')"));

            Assert.IsAssignableFrom<SqlException>(e.InnerException);
            Assert.Contains("step1NoSuchTable", e.Message);
            Assert.Equal(0, SQLClientExecute.ScalarOperation<int>("SELECT COUNT(*) FROM step1Item WHERE name = 'rolled back'"));
        }
    }
}
