using System;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace Gardalia.Factory.Windows.Metadata.SQLite
{
    /// <summary>
    /// This class exposes SQLite .dump functionality.
    /// </summary>
    class SQLiteExporter
    {
        private string _filename;

        public SQLiteExporter(string filename)
        {
            _filename = filename;
        }

        /// <summary>
        /// Writes a SQL dump of the database to the given output.
        /// </summary>
        /// <param name="output"></param>
        public void Export(StreamWriter output)
        {
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + _filename))
            {
                connection.Open();

                callback_data pData = new callback_data { Connection = connection, Output = output };

                // Turning off foreign keys lets rows be inserted in any table order during
                // restore.
                pData.Output.WriteLine("PRAGMA foreign_keys=OFF;");
                pData.Output.WriteLine("BEGIN TRANSACTION;");

                using (SQLiteCommand command = connection.CreateCommand())
                {
                    // The savepoint keeps reads consistent for the whole dump, and
                    // writable_schema=ON lets sqlite_master be read even when its schema is
                    // damaged.
                    command.CommandText = "SAVEPOINT dump; PRAGMA writable_schema=ON";
                    command.ExecuteNonQuery();

                    // Ordinary tables go first and sqlite_sequence after them, so its counters are
                    // restored once the AUTOINCREMENT tables exist; indexes, triggers and views
                    // come last so they are created after the data is loaded.
                    run_schema_dump_query(pData, "SELECT name, type, sql FROM sqlite_master WHERE sql NOT NULL AND type=='table' AND name!='sqlite_sequence'");
                    run_schema_dump_query(pData, "SELECT name, type, sql FROM sqlite_master WHERE name=='sqlite_sequence'");
                    // An empty firstrow means no prefix line; each returned row is a complete
                    // CREATE statement followed by ";".
                    run_table_dump_query(pData, "SELECT sql FROM sqlite_master WHERE sql NOT NULL AND type IN ('index','trigger','view')", string.Empty);

                    if (pData.WriteableSchema)
                    {
                        pData.Output.WriteLine("PRAGMA writable_schema=OFF;");
                        pData.WriteableSchema = false;
                    }

                    command.CommandText = "PRAGMA writable_schema=OFF;";
                    command.ExecuteNonQuery();

                    command.CommandText = "RELEASE dump;";
                    command.ExecuteNonQuery();

                    // Only non-corruption failures set Error; corruption alone still ends with
                    // COMMIT.
                    if (pData.Error)
                    {
                        pData.Output.WriteLine("ROLLBACK; -- due to errors");
                    }
                    else
                    {
                        pData.Output.WriteLine("COMMIT;");
                    }
                }

                pData.Output.Flush();
                connection.Close();
            }
        }

        /// <summary>
        /// Helper class instead of user data pointer.
        /// </summary>
        private class callback_data
        {
            public SQLiteConnection Connection;
            public StreamWriter Output;
            public bool Error;
            public bool WriteableSchema;
        }

        /// <summary>
        /// Emulate SQLite's schema dump use of SELECT RowID ORDER BY RowID DESC if an error (corruption) is encountered.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="sql"></param>
        /// <param name="isCorrupt"></param>
        private void run_schema_dump_query(callback_data p, string sql, bool isCorrupt = false)
        {
            if (isCorrupt)
            {
                sql += " ORDER BY rowid DESC";
            }

            using (SQLiteCommand command = p.Connection.CreateCommand())
            {
                command.CommandText = sql;

                try
                {
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            dump_callback(p, reader.GetString(0), reader.GetString(1), reader.GetString(2));
                        }
                    }
                }
                catch (SQLiteException e)
                {
                    // A corrupt result is retried once in reverse rowid order; the retry passes
                    // isCorrupt, so a second corruption is only reported and cannot recurse again.
                    if (!isCorrupt && e.ResultCode == SQLiteErrorCode.Corrupt)
                    {
                        p.Output.WriteLine("/****** CORRUPTION ERROR *******/");
                        p.Output.WriteLine("/****** {0} ******/", TidyErrorMessage(e.Message));
                        run_schema_dump_query(p, sql, true);
                    }
                    else
                    {
                        p.Output.WriteLine("/****** ERROR: {0} ******/", TidyErrorMessage(e.Message));
                        if (e.ResultCode != SQLiteErrorCode.Corrupt)
                        {
                            p.Error = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Dump callback.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="table"></param>
        /// <param name="type"></param>
        /// <param name="sql"></param>
        private void dump_callback(callback_data p, string table, string type, string sql)
        {
            string firstrow = string.Empty;

            // Each sqlite_sequence row dump is preceded by one DELETE so restored counters replace
            // those created by the earlier table inserts.
            if (table == "sqlite_sequence")
            {
                firstrow = "DELETE FROM sqlite_sequence;";
            }
            else if (table.StartsWith("sqlite_stat"))
            {
                p.Output.WriteLine("ANALYZE sqlite_master;");
            }
            else if (!table.StartsWith("sqlite_"))
            {
                if (sql.StartsWith("CREATE VIRTUAL TABLE"))
                {
                    if (!p.WriteableSchema)
                    {
                        p.Output.WriteLine("PRAGMA writable_schema=ON;");
                        p.WriteableSchema = true;
                    }
                    // Virtual tables cannot be recreated by running their CREATE statement during
                    // restore, so the row is inserted straight into sqlite_master, which needs
                    // writable_schema on; rootpage 0 because the table has no btree.
                    p.Output.WriteLine("INSERT INTO sqlite_master(type,name,tbl_name,rootpage,sql) VALUES('table','{0}','{0}',0,'{1}');", table.Replace("'", "''"), sql.Replace("'", "''"));
                    return;
                }
                else
                {
                    p.Output.WriteLine("{0};", sql);
                }
            }
            else
            {
                // Other internal sqlite_ tables are skipped entirely, with no schema and no rows.
                return;
            }

            if (type == "table")
            {
                string quotedTable = table.Replace("\"", "\"\"");
                string table_info = string.Format("PRAGMA table_info(\"{0}\");", quotedTable);
                StringBuilder construct = new StringBuilder();
                construct.AppendFormat("SELECT 'INSERT INTO ' || '\"{0}\"' || ' VALUES(' || ", quotedTable.Replace("'", "''"));

                using (SQLiteCommand command = p.Connection.CreateCommand())
                {
                    command.CommandText = table_info;
                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        bool havemore = reader.Read();
                        while (havemore)
                        {
                            string row = reader[1].ToString();
                            havemore = reader.Read();
                            construct.AppendFormat("quote(\"{0}\")", row.Replace("\"", "\"\""));
                            construct.Append(havemore ? ", " : " ");
                        }
                    }
                }

                // The closing FROM has no ORDER BY yet, so appending " ORDER BY rowid DESC" later
                // yields valid SQL; with columns a and b the query reads SELECT 'INSERT INTO ' ||
                // '"t"' || ' VALUES(' || quote("a"), quote("b") || ')' FROM "t".
                construct.AppendFormat("|| ')' FROM \"{0}\"", quotedTable);
                SQLiteErrorCode rc = run_table_dump_query(p, construct.ToString(), firstrow);

                // A corrupt page can stop a forward scan partway; scanning again in reverse rowid
                // order can reach rows past the damage, so some rows may be written twice.
                if (rc == SQLiteErrorCode.Corrupt)
                {
                    // firstrow is empty here so "DELETE FROM sqlite_sequence;" is never written a
                    // second time.
                    run_table_dump_query(p, construct.Append(" ORDER BY rowid DESC").ToString(), string.Empty);
                }
            }
        }

        /// <summary>
        /// Run table query.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="select"></param>
        /// <param name="firstrow"></param>
        /// <returns></returns>
        private SQLiteErrorCode run_table_dump_query(callback_data p, string select, string firstrow)
        {
            try
            {
                using (SQLiteCommand command = p.Connection.CreateCommand())
                {
                    command.CommandText = select;

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // HasRows is checked before reading so the prefix line is written only for
                        // non-empty results.
                        if (reader.HasRows && !string.IsNullOrEmpty(firstrow))
                        {
                            p.Output.WriteLine(firstrow);
                        }

                        while (reader.Read())
                        {
                            string concat = reader[0].ToString();
                            p.Output.Write(concat);

                            // Only the schema query returns one column; extra columns would be
                            // written comma-separated.
                            for (int i = 1; i < reader.FieldCount; i++)
                            {
                                p.Output.Write(",{0}", reader[i].ToString());
                            }

                            // A value containing '-' gets a line break before the terminating ";"
                            // so a trailing "--" cannot comment the semicolon out.
                            if (concat.Contains("-"))
                            {
                                p.Output.WriteLine();
                            }

                            p.Output.WriteLine(";");
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                p.Output.WriteLine("/**** ERROR: ({0}) {1} *****/", e.ErrorCode, TidyErrorMessage(e.Message));

                // Corruption is left to the caller to retry and does not mark the dump as failed.
                if (e.ResultCode != SQLiteErrorCode.Corrupt)
                {
                    p.Error = true;
                }
                return e.ResultCode;
            }

            return SQLiteErrorCode.Ok;
        }

        /// <summary>
        /// Tidy error messages.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private string TidyErrorMessage(string message)
        {
            string replacement = message.Replace("\r\n", " ");
            return replacement;
        }
    }
}
