using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SqlServerStub;
using SuperSocket.ClientEngine;
using Xunit;

public class StandIn
{
    public StandIn()
    {
        // Port 0 lets the system choose a free port; Port reads it from LocalEndpoint, so it must
        // be read after Start.
        var server = new TdsServer(0);
        server.Start();
        // xUnit builds the class fixture before running the class's tests, so the variable is set
        // before any SqlHelper call.
        Environment.SetEnvironmentVariable("SQLHELPER_CONNECTION_STRING", $"Data Source=127.0.0.1,{server.Port};User ID=sa;Password=any");
    }
}

public class SqlHelperTests : IClassFixture<StandIn>
{
    private static SqlParameter Param(string name, object value)
    {
        // A null Value on a SqlParameter leaves the parameter without a value, so DBNull.Value is
        // used to send SQL NULL.
        return new SqlParameter(name, value ?? DBNull.Value);
    }

    private static void CreatePigs(string table)
    {
        // A CREATE gives -1 because no rows are counted for DDL, and each INSERT gives 1. A tag of
        // 5000000000 is beyond Int32, so BIGINT must come back as long, and row 2 has a null name.
        Assert.Equal(-1, SqlHelper.ExecuteNonQuery($"CREATE TABLE {table} (id INT, name NVARCHAR(50), weight FLOAT, tag BIGINT, vaccinated BIT)"));
        foreach (var (id, name, weight, tag, vaccinated) in new[] { (1, "Rosa", 112.5, 5000000000L, true), (2, null, 98.0, 7L, false), (3, "Mia", 120.25, 8L, true) })
            Assert.Equal(1, SqlHelper.ExecuteNonQuery($"INSERT INTO {table} VALUES (@id, @name, @weight, @tag, @vaccinated)",
                Param("@id", id), Param("@name", name), Param("@weight", weight), Param("@tag", tag), Param("@vaccinated", vaccinated)));
    }

    [Fact]
    public void ExecuteNonQueryCountsChangedRows()
    {
        CreatePigs("pig1");
        // Rows 1 and 3 are vaccinated, so 2 rows change.
        Assert.Equal(2, SqlHelper.ExecuteNonQuery("UPDATE pig1 SET weight = weight + @gain WHERE vaccinated = @v", Param("@gain", 1.5), Param("@v", true)));
    }

    [Fact]
    public void ExecuteScalarReadsTheFirstCellOrNull()
    {
        CreatePigs("pig2");
        // Rows 1 (112.5) and 3 (120.25) weigh over 100, and their tags, 5000000000 and 8, are both
        // over 1, giving 2.
        Assert.Equal(2, Convert.ToInt32(SqlHelper.ExecuteScalar("SELECT COUNT(*) FROM pig2 WHERE weight > @min AND tag > @tag", Param("@min", 100.0), Param("@tag", 1))));
        // No row has id 9, so the result is null rather than DBNull.
        Assert.Null(SqlHelper.ExecuteScalar("SELECT name FROM pig2 WHERE id = @id", Param("@id", 9)));
    }

    [Fact]
    public void ExecuteReaderReadsTheRows()
    {
        CreatePigs("pig3");
        // id >= 2 gives row 2, whose name is null, then row 3.
        using (var reader = SqlHelper.ExecuteReader("SELECT id, name FROM pig3 WHERE id >= @id ORDER BY id", Param("@id", 2)))
        {
            Assert.True(reader.Read());
            Assert.True(reader.IsDBNull(1));
            Assert.True(reader.Read());
            Assert.Equal("3 Mia", reader.GetInt32(0) + " " + reader.GetString(1));
            Assert.False(reader.Read());
        }
    }

    [Fact]
    public void DataTableComesBackFromItsBytes()
    {
        CreatePigs("pig4");
        // Rows 1 (112.5) and 2 (98) weigh under 115.
        var table = SqlHelper.ExecuteDataTable("SELECT * FROM pig4 WHERE weight < @max ORDER BY id", Param("@max", 115.0));
        Assert.Equal("", table.TableName);
        // Both an unnamed and a named table must survive the round trip. The last assert checks
        // that the original keeps its empty name.
        var named = table.Copy();
        named.TableName = "pigs";
        foreach (var source in new[] { table, named })
        {
            var copy = (DataTable)Utils.GetObjFromBytes(Utils.SetBytesFormT(source));
            Assert.Equal(new[] { typeof(int), typeof(string), typeof(double), typeof(long), typeof(bool) }, copy.Columns.Cast<DataColumn>().Select(c => c.DataType));
            // Row 2's null name appears as nothing between two spaces, and 98.0 prints as 98.
            Assert.Equal("1 Rosa 112.5 5000000000 True|2  98 7 False", string.Join("|", copy.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray))));
        }
        Assert.Equal("", table.TableName);
    }
}
