/*
 * Checks DataBase against the shared test database and reads its rows back with raw SQL. It covers
 * recording users, samples and attempts, queries that each test runs under its own passphrase, and
 * the format upgrade of the old sample.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace KeyStroke.Core.Tests
{
    public class DataBaseTests
    {
        [Fact]
        public void RecordsUsersSamplesAndAttempts()
        {
            DataBase db = TestDb.Use("record");
            db.KeyboardId = 3;
            long userId = db.AddUser("record user");
            // Adding an existing name returns that user's id instead of creating a new row.
            Assert.Equal(userId, db.AddUser("record user"));

            long first = db.AddKeystrokes("1", "2", "3", "4", "10 20", db.Password, userId, 5, "", "");
            long second = db.AddKeystrokes("1", "2", "3", "4", "11 21", db.Password, userId, 5, "", "");
            // Nothing is inserted between the two calls, so the two sample ids are consecutive.
            Assert.Equal(first + 1, second);

            long success = db.AddKeystrokeTyping(userId, second);
            // A sample id of -1 records a failed attempt: success is 0 and the -1 is kept as the
            // sample id.
            long failure = db.AddKeystrokeTyping(userId, -1);
            // The attempt takes the passphrase set by Use and the keyboard id set above.
            Assert.Equal("1 record 3 " + second, TestDb.Scalar("SELECT success || ' ' || password || ' ' || keyboard_number || ' ' || keystroke_datas_id FROM keystroke_typing WHERE id = " + success));
            Assert.Equal("0 -1", TestDb.Scalar("SELECT success || ' ' || keystroke_datas_id FROM keystroke_typing WHERE id = " + failure));
        }

        [Fact]
        public void ReadsUsersVectorsCountsAndPassphrases()
        {
            DataBase db = TestDb.Use("read");
            Assert.Equal(0, db.GetMinimumNumberOfKeystrokes());
            long often = TestDb.AddSamples(db, "read often", 1, i => "1 2");
            // Dates have one-second resolution, so the pause gives the second sample a later date
            // and makes the newest-first order checked below fixed.
            Thread.Sleep(1100);
            TestDb.AddSamples(db, "read often", 1, i => "3 4");
            long once = TestDb.AddSamples(db, "read once", 1, i => "5 6");
            db.AddKeystrokeTyping(once, -1);

            Assert.Contains(often, db.GetUsers().Keys);
            Assert.Contains(once, db.GetUsers().Keys);
            // 'read once' has one sample and one failed attempt, so failed attempts do not count
            // toward the limit.
            Assert.Equal(new[] { often }, db.GetUsers(2).Keys);
            Assert.Equal(new[] { "3 4", "1 2" }, db.GetVectorsFromUser(often).Select(v => v["vector"]));
            Assert.Equal(new[] { "3 4" }, db.GetVectorsFromUser(often, 1).Select(v => v["vector"]));
            // 'read often' holds two samples and 'read once' holds one. The plain call expects 1,
            // the call with 1 expects 2, and the call with 2 expects 0.
            Assert.Equal(1, db.GetMinimumNumberOfKeystrokes());
            Assert.Equal(2, db.GetMinimumNumberOfKeystrokes(1));
            Assert.Equal(0, db.GetMinimumNumberOfKeystrokes(2));

            db.Password = "read rarely";
            db.AddKeystrokeTyping(once, -1);
            var passwords = db.GetPasswords();
            // 'read rarely' appears only in a failed attempt, yet it must be listed after 'read'.
            Assert.True(passwords.IndexOf("read") < passwords.IndexOf("read rarely"));
        }

        [Fact]
        public void UpgradeAddsColumnsAndRawTracesOnce()
        {
            DataBase db = TestDb.Use("abc");
            const string Raw = "SELECT rawPress || '|' || rawRelease FROM keystroke_datas WHERE id = 1";
            // Upgrade built these traces from the old sample. Presses accumulate ppTime from 0 (0,
            // 120, 215); releases start at the first prTime, 80, and then accumulate rrTime (190,
            // 280).
            Assert.Equal("A 0\r\nB 120\r\nC 215\r\n|A 80\r\nB 190\r\nC 280\r\n", TestDb.Scalar(Raw));
            Assert.Equal(0L, TestDb.Scalar("SELECT keyboard_number FROM keystroke_typing WHERE id = 1"));

            TestDb.Scalar("UPDATE keystroke_datas SET rawPress = 'kept' WHERE id = 1");
            // A second upgrade keeps the existing trace and does not add the columns again: ten
            // old columns plus the two raw ones make 12.
            db.Upgrade();
            Assert.StartsWith("kept|", (string)TestDb.Scalar(Raw));
            Assert.Equal(12L, TestDb.Scalar("SELECT count(*) FROM pragma_table_info('keystroke_datas')"));
        }
    }
}
