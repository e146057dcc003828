/*
 * Exercises the VparFunction helper with xUnit. It covers lenient conversion of database values to
 * string, int and bool, a keyed encrypt/decrypt round trip, and database helpers driven by a
 * connection string. The last fact inserts each generated id before asking for the next one, so
 * repeated calls must keep avoiding ids that rows already hold.
 */
using System;
using System.Collections.Generic;
using VparLib;
using Xunit;

namespace Tests
{
    public class VparLibTests
    {
        readonly VparFunction ftn = new VparFunction();

        [Fact]
        public void ConversionsTolerateDatabaseValues()
        {
            Assert.Equal("", ftn.ObjectToString(DBNull.Value));
            Assert.Equal("", ftn.ObjectToString(null));
            Assert.Equal(0, ftn.ObjectToInt(DBNull.Value));
            // Text that cannot be parsed gives 0, the same result as DBNull, while padded " 25 "
            // still parses to 25.
            Assert.Equal(0, ftn.ObjectToInt("abc"));
            Assert.Equal(25, ftn.ObjectToInt(" 25 "));
            Assert.Equal(7, ftn.ObjectToInt(7L));
            Assert.Equal(1, ftn.ObjectToInt(true));
            Assert.True(ftn.ObjectToBool(1) && ftn.ObjectToBool("1") && ftn.ObjectToBool("True") && ftn.ObjectToBool(true));
            Assert.False(ftn.ObjectToBool(0) || ftn.ObjectToBool("0") || ftn.ObjectToBool(DBNull.Value) || ftn.ObjectToBool(null));
            // The second argument is only a fallback for DBNull; a real false still wins, as the
            // next line shows.
            Assert.True(ftn.ObjectToBool(DBNull.Value, true));
            Assert.False(ftn.ObjectToBool(false, true));
            Assert.False(ftn.CheckLength(null) || ftn.CheckLength(""));
            Assert.True(ftn.CheckLength("x"));
        }

        [Fact]
        public void DecryptReadsWhatEncryptWroteWithTheSameKeyOnly()
        {
            string stored = ftn.Encrypt("Mật khẩu 123", "Vpar");
            Assert.NotEqual("Mật khẩu 123", stored);
            Assert.Equal("Mật khẩu 123", ftn.Decrypt(stored, "Vpar"));
            string other;
            // A wrong key may throw or may return other text; both count as failure, with null
            // recording the throw.
            try { other = ftn.Decrypt(stored, "Other"); }
            catch (System.Security.Cryptography.CryptographicException) { other = null; }
            Assert.NotEqual("Mật khẩu 123", other);
        }

        [Fact]
        public void DatabaseHelpersAndNewIdsThatNoRowHolds()
        {
            using (SqlStandIn sql = new SqlStandIn())
            {
                // Failures come back as null and -1 rather than as exceptions.
                Assert.Null(ftn.DT_DataTable("SELECT * FROM NO_SUCH_TABLE", sql.ConnectionString));
                Assert.Equal(-1, ftn.SQL_ExecuteNonQuery("UPDATE NO_SUCH_TABLE SET A=1", sql.ConnectionString));
                // Expecting exactly 1 affected row means this table holds one row.
                Assert.Equal(1, ftn.SQL_ExecuteNonQuery("UPDATE HT_HETHONG SET DANGDUNGEMAIL=1", sql.ConnectionString));
                // Seeding '1.2' forces the generator to skip an id already in use.
                sql.Exec("INSERT INTO TH_EMAIL(MAKS) VALUES('1.2')");
                HashSet<string> ids = new HashSet<string>();
                for (int i = 0; i < 3; i++)
                {
                    string id = ftn.GetNewIdInTable("TH_EMAIL", "A_TH_EMAIL", "MAKS", "1.", "", sql.ConnectionString, 1);
                    Assert.StartsWith("1.", id);
                    Assert.True(ids.Add(id));
                    Assert.Equal(0, Convert.ToInt32(sql.Value("SELECT COUNT(*) FROM TH_EMAIL WHERE MAKS=@p0", id)));
                    sql.Exec("INSERT INTO TH_EMAIL(MAKS) VALUES(@p0)", id);
                }
            }
        }
    }
}
