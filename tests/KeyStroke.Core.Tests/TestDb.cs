/*
 * Gives every test the same DataBase over a keystroke.db file in a fresh temporary directory. Lazy
 * creates it on first use with old-format tables and one old sample, then upgrades it. Use only
 * switches the Password that later records carry. Scalar opens its own connection to the same file
 * to set up rows and read results. Test parallelization is off because all tests share this file,
 * the current directory and the Password.
 */
using System;
using System.Data.SQLite;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KeyStroke.Core.Tests
{
    /// <summary>
    /// Opens the process's one DataBase in a fresh temporary directory, on tables of the old
    /// format holding one old sample, and upgrades it as a program does at start.
    /// </summary>
    internal static class TestDb
    {
        /// <summary>
        /// Lazy runs Open once, however many tests call Use.
        /// </summary>
        private static readonly Lazy<DataBase> Opened = new Lazy<DataBase>(Open);

        public static DataBase Use(string passphrase)
        {
            DataBase db = Opened.Value;
            db.Password = passphrase;
            return db;
        }

        public static object Scalar(string sql)
        {
            // The relative path resolves against the directory that Open made current.
            using (var connection = new SQLiteConnection("Data Source=keystroke.db"))
            using (SQLiteCommand command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = sql;
                // SQLite returns integers as long, so callers compare with 0L or 12L. A statement
                // that yields no rows gives null.
                return command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Adds a user with count successful samples, vector(i) giving the i-th one.
        /// </summary>
        public static long AddSamples(DataBase db, string name, int count, Func<int, string> vector)
        {
            long userId = db.AddUser(name);
            for (int i = 0; i < count; i++)
                db.AddKeystrokeTyping(userId, db.AddKeystrokes("", "", "", "", vector(i), db.Password, userId, 0, "", ""));
            return userId;
        }

        private static DataBase Open()
        {
            string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(directory);
            // This must come before the first Scalar call so that the new keystroke.db lands in
            // the temporary directory.
            Directory.SetCurrentDirectory(directory);
            // In the old format, keystroke_datas lacks the raw trace columns and keystroke_typing
            // lacks the keyboard number. The sample under 'abc' is what the upgrade tests read.
            Scalar("CREATE TABLE users (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT UNIQUE NOT NULL, activated BOOLEAN NOT NULL default 1, date TIMESTAMP NOT NULL default CURRENT_TIMESTAMP);"
                + "CREATE TABLE keystroke_datas (id INTEGER PRIMARY KEY AUTOINCREMENT, ppTime TEXT NOT NULL, rrTime TEXT NOT NULL, prTime TEXT NOT NULL, rpTime TEXT NOT NULL, vector TEXT NOT NULL, password TEXT NOT NULL, user_id INTEGER NOT NULL, date TIMESTAMP NOT NULL default CURRENT_TIMESTAMP, time_to_type INTEGER DEFAULT NULL);"
                + "CREATE TABLE keystroke_typing (id INTEGER PRIMARY KEY AUTOINCREMENT, date TIMESTAMP NOT NULL default CURRENT_TIMESTAMP, success BOOLEAN NOT NULL default 0, keystroke_datas_id INTEGER NULL default NULL, user_id INTEGER NULL default NULL, password TEXT NOT NULL default 'sample passphrase');"
                + "INSERT INTO users (name) VALUES ('old');"
                + "INSERT INTO keystroke_datas (ppTime, rrTime, prTime, rpTime, vector, password, user_id) VALUES ('120 95', '110 90', '80 70 60', '30 25', '80 70 60', 'abc', 1);"
                + "INSERT INTO keystroke_typing (success, keystroke_datas_id, user_id, password) VALUES (1, 1, 1, 'abc')");
            DataBase db = DataBase.Instance;
            // Upgrade runs once here, as a program does at start.
            db.Upgrade();
            return db;
        }
    }
}
