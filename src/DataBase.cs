/*
 * Stores and queries keystroke-timing samples in a local SQLite file through one shared, lazily
 * created connection. The constructor creates the file and its three tables on first use, and
 * Upgrade adds columns that older files lack, then backfills raw press/release text from the
 * stored timings. Writers insert a sample into keystroke_datas, record an attempt in
 * keystroke_typing tagged with the current Password and KeyboardId, and find or create users by
 * name. Most readers filter on the Password property, so it must be set before loading users,
 * vectors or counts.
 */
namespace KeyStroke.Core
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.IO;
    using System.Linq;

    public sealed class DataBase
    {
        /// <summary>
        /// The relative Data Source resolves against the process working directory, the same place
        /// the constructor checks for and creates keystroke.db.
        /// </summary>
        private const string DBConnectionString = "Data Source=keystroke.db;Pooling=true;FailIfMissing=false";

        private static readonly object InstantiationLock = new object();

        /// <summary>
        /// Written only inside the lock in Instance; volatile keeps the reference visible to other
        /// threads once it has been published.
        /// </summary>
        private static volatile DataBase _instance;

        private readonly SQLiteConnection _connection;

        /// <summary>
        /// Every read takes the lock, so at most one DataBase, and one open connection, is ever
        /// created per process.
        /// </summary>
        public static DataBase Instance
        {
            get
            {
                lock (InstantiationLock)
                {
                    if (_instance == null)
                    {
                        _instance = new DataBase();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Stored as keyboard_number on each row written by AddKeystrokeTyping; nothing here reads
        /// it back.
        /// </summary>
        public int KeyboardId { get; set; }

        /// <summary>
        /// Shared filter: AddKeystrokeTyping stores it, and GetUsers(n), GetVectorsFromUser and
        /// GetMinimumNumberOfKeystrokes match rows against it.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Creates an empty file when none exists, opens the connection, and then creates any
        /// missing tables. The connection stays open for the life of the singleton.
        /// </summary>
        private DataBase()
        {
            FileInfo fileInfo = new FileInfo("keystroke.db");
            if (!fileInfo.Exists)
            {
                SQLiteConnection.CreateFile("keystroke.db");
            }

            _connection = new SQLiteConnection(DBConnectionString);
            _connection.Open();
            CreateTablesIfMissing();
        }
        #region All the Update

        /// <summary>
        /// Both column lists are read before any ALTER runs, so every check compares against the
        /// schema as it was when the call started. On a file whose tables already hold all three
        /// columns, the method changes nothing.
        /// </summary>
        public void Upgrade()
        {
            List<string> columnNames = GetColumnNamesOfTable("keystroke_datas");
            List<string> typingColumnNames = GetColumnNamesOfTable("keystroke_typing");

            bool updatedRawPressAndRelease = false;

            if (columnNames.FirstOrDefault(n => n == "rawPress") == null)
            {
                using (SQLiteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "ALTER TABLE keystroke_datas ADD COLUMN rawPress TEXT";
                    command.ExecuteNonQuery();
                }
                updatedRawPressAndRelease = true;
            }
            
            if (columnNames.FirstOrDefault(n => n == "rawRelease") == null)
            {
                using (SQLiteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "ALTER TABLE keystroke_datas ADD COLUMN rawRelease TEXT";
                    command.ExecuteNonQuery();
                }
                updatedRawPressAndRelease = true;
            }

            // The backfill runs only when a raw column was added during this call, because it
            // writes into those columns and would overwrite existing raw data on later runs.
            if (updatedRawPressAndRelease)
            {
                this.UpgradeRawPressAndRelease();
            }

            // The NOT NULL default 0 lets SQLite add the column to a table that already holds
            // rows; those rows get keyboard 0.
            if (typingColumnNames.FirstOrDefault(n => n == "keyboard_number") == null)
            {
                using (SQLiteCommand command = _connection.CreateCommand())
                {
                    command.CommandText = "ALTER TABLE keystroke_typing ADD COLUMN keyboard_number INTEGER NOT NULL default 0";
                    command.ExecuteNonQuery();
                }
            }
        }

        #endregion

        #region Write in the DataBase

        /// <summary>
        /// Inserts one typing sample and returns its new row id. The caller supplies the password
        /// here, unlike AddKeystrokeTyping, which uses the Password property.
        /// </summary>
        public long AddKeystrokes(string ppTime, string rrTime, string prTime, string rpTime, string vector, string password, long userId, long timeToType,string rawPress,string rawRelease)
        {
            SQLiteCommand command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO keystroke_datas(ppTime, rrTime, rpTime, prTime, vector, user_id, password, time_to_type, rawPress, rawRelease) VALUES( @ppTime, @rrTime, @rpTime, @prTime, @vector, @userId, @password, @timeToType, @rawPress, @rawRelease)";
            command.Parameters.Add(new SQLiteParameter("@ppTime", ppTime));
            command.Parameters.Add(new SQLiteParameter("@rrTime", rrTime));
            command.Parameters.Add(new SQLiteParameter("@rpTime", rpTime));
            command.Parameters.Add(new SQLiteParameter("@prTime", prTime));
            command.Parameters.Add(new SQLiteParameter("@vector", vector));
            command.Parameters.Add(new SQLiteParameter("@userId", userId));
            command.Parameters.Add(new SQLiteParameter("@password", password));
            command.Parameters.Add(new SQLiteParameter("@timeToType", timeToType));
            command.Parameters.Add(new SQLiteParameter("@rawPress", rawPress));
            command.Parameters.Add(new SQLiteParameter("@rawRelease", rawRelease));
            command.ExecuteNonQuery();
            command = _connection.CreateCommand();
            // last_insert_rowid() is per connection and repeats once for each row of the table;
            // ExecuteScalar takes the first copy, which is the id of the insert above.
            command.CommandText = "SELECT last_insert_rowid() FROM keystroke_datas ";
            return (long)command.ExecuteScalar();
        }

        /// <summary>
        /// Logs one typing attempt for userId and returns the attempt's row id. keystrokeDatasId is
        /// normally the value returned by AddKeystrokes.
        /// </summary>
        public long AddKeystrokeTyping(long userId, long keystrokeDatasId)
        {
            SQLiteCommand command = _connection.CreateCommand();
            command.CommandText = "INSERT INTO keystroke_typing (success, keystroke_datas_id, user_id, password, keyboard_number) VALUES (@success, @keystrokeId, @userId, @password, @keyboardId)";
            
            // -1 marks a failed attempt: success becomes 0 and -1 is still stored as
            // keystroke_datas_id. Any other id gives success 1.
            command.Parameters.Add(new SQLiteParameter("@success", keystrokeDatasId == -1L ? 0 : 1));
            command.Parameters.Add(new SQLiteParameter("@keystrokeId", keystrokeDatasId));
            command.Parameters.Add(new SQLiteParameter("@userId", userId));
            command.Parameters.Add(new SQLiteParameter("@password", Password));
            command.Parameters.Add(new SQLiteParameter("@keyboardId", KeyboardId));

            command.ExecuteNonQuery();

            command = this._connection.CreateCommand();
            command.CommandText = "SELECT last_insert_rowid() FROM keystroke_typing";
            return (long)command.ExecuteScalar();
        }

        /// <summary>
        /// Returns the id of the user with this name, inserting the user first when the name is
        /// new. The UNIQUE constraint on name keeps one row per name.
        /// </summary>
        public long AddUser(string name)
        {
            SQLiteCommand command = _connection.CreateCommand();
            command.CommandText = "SELECT count(*) FROM users WHERE name = @name";
            command.Parameters.Add(new SQLiteParameter("@name", name));
            // A count of 0 means a new name. The same command object is reused for the INSERT, and
            // its date column is set to the current timestamp.
            if (0L == (long)command.ExecuteScalar())
            {
                command.CommandText = "INSERT INTO users(name, date) VALUES(@name, CURRENT_TIMESTAMP)";
                command.Parameters.Add(new SQLiteParameter("@name", name));
                command.ExecuteNonQuery();
                command = this._connection.CreateCommand();
                command.CommandText = "SELECT last_insert_rowid() FROM users";
                return (long)command.ExecuteScalar();
            }

            // An existing name takes this path and returns the stored id without writing anything.
            command = _connection.CreateCommand();
            command.CommandText = "SELECT id FROM users WHERE name = @name";
            command.Parameters.Add(new SQLiteParameter("@name", name));
            return (long)command.ExecuteScalar();
        }

        #endregion

        #region Load from database

        /// <summary>
        /// Returns activated users keyed by id. Passing -1 skips every filter; any other value
        /// keeps only users whose successful attempts with the current Password total at least
        /// nbVectors. For example, with nbVectors 5, a user with 4 successes is left out and a user
        /// with 5 is kept.
        /// </summary>
        public Dictionary<long, string> GetUsers(int nbVectors)
        {
            SQLiteCommand command = _connection.CreateCommand();

            if (nbVectors != -1)
            {
                command.CommandText = "SELECT users.id, users.name, sum(keystroke_typing.success) FROM users INNER JOIN keystroke_typing ON users.id = keystroke_typing.user_id WHERE users.activated = 1 AND password = @password GROUP BY users.id HAVING sum(keystroke_typing.success) >= @minVectors";
                command.Parameters.Add(new SQLiteParameter("@password", Password));
                command.Parameters.Add(new SQLiteParameter("@minVectors", nbVectors));
            }
            else
            {
                command.CommandText = "SELECT id, name FROM users WHERE activated=1";
            }
                
            Dictionary<long, string> dictionary = new Dictionary<long, string>();
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    dictionary.Add((long)reader["id"], (string)reader["name"]);
                }
            }
            return dictionary;
        }

        public Dictionary<long, string> GetUsers()
        {
            return GetUsers(-1);
        }

        public List<Dictionary<string, string>> GetVectorsFromUser(long userId)
        {
            return GetVectorsFromUser(userId, -1);
        }

        /// <summary>
        /// Returns the user's samples for the current Password, newest first. Each sample is a
        /// dictionary of the five timing strings; date is selected but not copied into it.
        /// </summary>
        public List<Dictionary<string, string>> GetVectorsFromUser(long userId, int maxUsersCount)
        {
            SQLiteCommand command = _connection.CreateCommand();
            // The trailing space lets the optional LIMIT clause be appended directly after ORDER
            // BY.
            command.CommandText = "SELECT ppTime, rrTime, prTime, rpTime, vector, date FROM keystroke_datas WHERE user_id = @userId AND password = @password ORDER BY date DESC ";
            command.Parameters.Add(new SQLiteParameter("@userId", userId));
            command.Parameters.Add(new SQLiteParameter("@password", Password));
            // -1 means no limit. For example, 10 returns at most the ten most recent samples.
            if (maxUsersCount != -1)
            {
                command.CommandText += "LIMIT @limit ";
                command.Parameters.Add(new SQLiteParameter("@limit", maxUsersCount));
            }

            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    Dictionary<string, string> item = new Dictionary<string, string>()
                        {
                            {
                                "ppTime", reader["ppTime"] as string
                            },
                            {
                                "rrTime", reader["rrTime"] as string
                            },
                            {
                                "rpTime", reader["rpTime"] as string
                            },
                            {
                                "prTime", reader["prTime"] as string
                            },
                            {
                                "vector", reader["vector"] as string
                            }
                        };
                    list.Add(item);
                }
            }
            return list;
        }

        /// <summary>
        /// Gives the smallest number of samples that any activated user has stored for the current
        /// Password, which tells how many samples every such user can supply.
        /// </summary>
        public int GetMinimumNumberOfKeystrokes()
        {
            SQLiteCommand command = _connection.CreateCommand();
            // ExecuteScalar takes the first row, which after the ascending sort is the smallest
            // per-user count. If there are no rows, the result is null and 0 is returned.
            command.CommandText = "SELECT count(keystroke_datas.id) AS 'nb' FROM keystroke_datas INNER JOIN users ON users.id=keystroke_datas.user_id WHERE users.activated=1 AND keystroke_datas.password = @password GROUP BY user_id ORDER BY nb ASC ";
            command.Parameters.Add(new SQLiteParameter("@password", Password));
            return (int)((long?)command.ExecuteScalar() ?? 0);
        }

        /// <summary>
        /// Same as the overload above, but users with ultraMini samples or fewer are ignored. For
        /// example, with counts 3, 8 and 12 and ultraMini 5, the result is 8.
        /// </summary>
        public int GetMinimumNumberOfKeystrokes(int ultraMini)
        {
            SQLiteCommand command = _connection.CreateCommand();
            command.CommandText = "SELECT count(keystroke_datas.id) AS 'nb' FROM keystroke_datas INNER JOIN users ON users.id=keystroke_datas.user_id WHERE users.activated=1 AND keystroke_datas.password = @password GROUP BY user_id HAVING count(keystroke_datas.id) > @ultraMini ORDER BY nb ASC ";
            command.Parameters.Add(new SQLiteParameter("@password", Password));
            command.Parameters.Add(new SQLiteParameter("@ultraMini", ultraMini));
            // When no user passes the HAVING filter, ExecuteScalar returns null, the cast throws,
            // and the catch returns 0.
            try
            {
                return (int)(long)command.ExecuteScalar();
            }
            catch (Exception)
            {
                return 0;
            }
        }


         /// <summary>
         /// Lists each distinct password found in keystroke_typing, the most often typed first.
         /// Unlike the other readers, this one ignores the Password property.
         /// </summary>
         public ArrayList GetPasswords()
        {
            SQLiteCommand command = this._connection.CreateCommand();
            command.CommandText = "SELECT password FROM keystroke_typing GROUP BY password ORDER BY count(password) DESC";
            ArrayList list = new ArrayList();
            using (SQLiteDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(reader["password"]);
                }
            }
            return list;
        }

        #endregion

        #region Create Database

        /// <summary>
        /// IF NOT EXISTS makes each statement a no-op for tables that already exist. A new file
        /// therefore gets the current schema with the raw and keyboard columns, while an older file
        /// keeps its old tables until Upgrade runs.
        /// </summary>
        private void CreateTablesIfMissing()
        {
            string query = "CREATE TABLE IF NOT EXISTS users (\r\n                id        INTEGER PRIMARY KEY AUTOINCREMENT ,\r\n                name      TEXT UNIQUE NOT NULL ,\r\n                activated BOOLEAN NOT NULL default 1 ,\r\n                date      TIMESTAMP NOT NULL default CURRENT_TIMESTAMP \r\n                )";
            SQLiteCommand command = this._connection.CreateCommand();
            command.CommandText = query;
            command.ExecuteNonQuery();
            query = "CREATE TABLE IF NOT EXISTS keystroke_datas (\r\n                id           INTEGER PRIMARY KEY AUTOINCREMENT , \r\n                ppTime       TEXT NOT NULL , \r\n                rrTime       TEXT NOT NULL , \r\n                prTime       TEXT NOT NULL , \r\n                rpTime       TEXT NOT NULL , \r\n                vector       TEXT NOT NULL , \r\n                password     TEXT NOT NULL , \r\n                user_id      INTEGER NOT NULL, \r\n                date         TIMESTAMP  NOT NULL default  CURRENT_TIMESTAMP,\r\n                time_to_type INTEGER DEFAULT NULL,\r\n                rawPress     TEXT,\r\n                rawRelease   TEXT,\r\n                FOREIGN KEY(user_id) REFERENCES users(id)\r\n                )";
            command = this._connection.CreateCommand();
            command.CommandText = query;
            command.ExecuteNonQuery();
            query = "CREATE TABLE IF NOT EXISTS keystroke_typing(\r\n                id                 INTEGER PRIMARY KEY AUTOINCREMENT,\r\n                date               TIMESTAMP  NOT NULL default  CURRENT_TIMESTAMP,\r\n                success            BOOLEAN NOT NULL default 0,\r\n                keystroke_datas_id INTEGER NULL default NULL,\r\n                user_id            INTEGER NULL default NULL,\r\n                password           TEXT NOT NULL default 'sample passphrase',\r\n                keyboard_number    INTEGER NOT NULL default 0,\r\n                FOREIGN KEY(keystroke_datas_id) REFERENCES keystroke_datas(id),\r\n                FOREIGN KEY(user_id) REFERENCES users(id)\r\n                )";
            command = _connection.CreateCommand();
            command.CommandText = query;
            command.ExecuteNonQuery();
        }

        #endregion

        #region Upgrade old version to new version for UpdateFrontEnd
        private List<string> GetColumnNamesOfTable(string tableName)
        {
            List<string> results = new List<string>();
            using (SQLiteCommand command = _connection.CreateCommand())
            {
                // The name is placed into the text rather than bound as a parameter. Callers pass
                // only fixed table names.
                command.CommandText = string.Format("PRAGMA table_info({0})", tableName);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        results.Add(reader["name"] as string);
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Rebuilds raw press and release text for every stored sample from its password and timing
        /// vectors. Each line holds a key and its time offset from the first key press.
        /// </summary>
        private void UpgradeRawPressAndRelease()
        {
            using (SQLiteTransaction tr = this._connection.BeginTransaction())
            {
                using (SQLiteCommand command = this._connection.CreateCommand())
                {
                    command.Transaction = tr;
                    command.CommandText = "SELECT * FROM keystroke_datas";
                    using (SQLiteDataReader rdr = command.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            long id = (long)rdr["id"];
                            string password = (string)rdr["password"];
                            Vector ppTime = new Vector((string)rdr["ppTime"]);
                            Vector rrTime = new Vector((string)rdr["rrTime"]);
                            Vector prTime = new Vector((string)rdr["prTime"]);
                            ConsoleKey consoleKey;
                            // The first key is pressed at time 0 and released after prTime[0]. A
                            // character that does not parse as a ConsoleKey leaves consoleKey at
                            // its default value.
                            char keyChar = password[0];
                            Enum.TryParse<ConsoleKey>(keyChar.ToString(), true, out consoleKey);

                            string rawPress = string.Format("{0} {1}\r\n",consoleKey, 0);
                            string rawRelease =string.Format("{0} {1}\r\n",consoleKey, (Int64)prTime.Data[0]);

                            Int64 end = 0;
                            Int64 endr = (Int64)prTime.Data[0];
                            // Offsets accumulate: press times add the ppTime gaps and release
                            // times add the rrTime gaps. For example, with password "ab", ppTime
                            // [120], rrTime [110] and prTime [80], rawPress becomes "A 0", "B 120"
                            // and rawRelease becomes "A 80", "B 190".
                            for (int i = 1; i < password.Length; i++)
                            {
                                Enum.TryParse<ConsoleKey>(password[i].ToString(), true, out consoleKey);
                                end += (Int64)ppTime.Data[i - 1];
                                endr += (Int64)rrTime.Data[i - 1];

                                rawPress += string.Format("{0} {1}\r\n", consoleKey, end);
                                rawRelease += string.Format("{0} {1}\r\n", consoleKey, endr);
                            }

                            // Each row is updated while the reader is still open on the same
                            // connection.
                            using (SQLiteCommand secondCommand = this._connection.CreateCommand())
                            {
                                secondCommand.CommandText = "UPDATE keystroke_datas SET rawPress = @rawPress, rawrelease = @rawRelease WHERE id = @id";
                                secondCommand.Parameters.Add(new SQLiteParameter("@rawPress", rawPress));
                                secondCommand.Parameters.Add(new SQLiteParameter("@rawRelease", rawRelease));
                                secondCommand.Parameters.Add(new SQLiteParameter("@id", id));
                                secondCommand.ExecuteReader();
                            }
                        }
                    }
                }
                
                // The commit covers the whole pass once every row has been read.
                tr.Commit();
            }
        }

      
        #endregion
    }
}
