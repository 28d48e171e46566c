/*
 * Checks that SQLiteHelper writes rows to a database file that survives Close and reopening,
 * reports which tables exist and their column names in order, and returns false from
 * ExecuteNonQuery instead of throwing when an insert breaks the primary key.
 */
using System;
using ValriTia_Multi.Code;
using Xunit;

namespace Embedded.Tests
{
    public class SQLiteHelperTests
    {
        [Fact]
        public void A_used_address_is_stored_found_and_never_stored_twice()
        {
            // A new random file name on every run keeps a row left by an earlier run from making
            // the first insert fail.
            string dbName = Guid.NewGuid().ToString("N") + ".db";
            var helper = new SQLiteHelper(dbName);
            Assert.True(helper.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS MacAddrTable (Addr INTEGER PRIMARY KEY NOT NULL, Time String);"));
            Assert.True(helper.ExecuteNonQuery("insert into MacAddrTable(Addr, Time) values(18838586676582, '2026-12-14 10:00:00');"));

            Assert.True(helper.TableExists("MacAddrTable"));
            Assert.False(helper.TableExists("Other"));
            Assert.Equal(new[] { "Addr", "Time" }, helper.GetFields("MacAddrTable"));
            // The same Addr with another Time breaks the primary key, so the helper must report
            // failure.
            Assert.False(helper.ExecuteNonQuery("insert into MacAddrTable(Addr, Time) values(18838586676582, '2026-12-14 10:00:01');"));
            helper.Close();

            // A second helper on the same file finds the row, which shows the first insert reached
            // disk.
            var reopened = new SQLiteHelper(dbName);
            var reader = reopened.ExecuteReader("select Addr from MacAddrTable where Addr = 18838586676582 ;");
            Assert.True(reader.Read());
            Assert.Equal(18838586676582, reader.GetInt64(0));
            reader.Close();
            reopened.Close();
        }
    }
}
