/*
 * Exercises DBConnect and Logger from MeltaNo directly against the MySQL test database that
 * programTests also uses. Tests that would damage the shared schema work in databases made by
 * scratch. Tests that read the log first call logTo, so Logger writes to a new file. Most tests
 * that read back rows delete those rows first, because the database outlives each run.
 */
using System;
using System.IO;
using MeltaNo;
using MySql.Data.MySqlClient;
using Xunit;

namespace BraviFen.Tests
{
    /// <summary>
    /// MeltaNo's public calls against the test database, and scratch databases of their own.
    /// </summary>
    public class meltaNoTests
    {
        /// <summary>
        /// Where the latest logTo call pointed Logger. It is static because Logger's own state is
        /// static.
        /// </summary>
        static string logFile;

        static void logTo(string level)
        {
            // Each call makes a new GUID-named directory, so a log holds only the lines written by
            // the current test.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Logger.setup(dir, "test.log");
            Logger.setLogLevel(level);
            logFile = dir + "\\test.log";
        }

        static DBConnect scratch(string name)
        {
            // A DBConnect is bound to one database, so the new database is created over a
            // connection to the test database. The "if not exists" clause lets reruns reuse it.
            programTests.db().Query("create database if not exists " + name);
            return programTests.db(name);
        }

        [Fact]
        public void queryKeysComeFromSelectList()
        {
            DBConnect db = programTests.db();
            db.Query("delete from config where section='q'");
            db.Query("insert into config (section, name, value, app) values ('q', 'a', 'x', 'z'), ('q', 'b', 'y', 'z')");
            // The test expects count(*) to come back under the key count and the alias under top,
            // in select-list order, with every value as a string.
            var result = db.Query("select count(*), max(value) as top from config where section='q'");
            Assert.Equal(new[] { "count", "top" }, result.Keys);
            Assert.Equal("2", result["count"][0]);
            Assert.Equal("y", result["top"][0]);
            // A wrong password is expected to surface as a MySqlException thrown by
            // TestConnection.
            Assert.Throws<MySqlException>(() => new DBConnect(programTests.dbName, programTests.dbHost, programTests.dbUser, "wrong").TestConnection());
        }

        [Fact]
        public void configUpsertAndRead()
        {
            logTo("DEBUG");
            DBConnect db = programTests.db();
            db.Query("delete from config where section='s'");
            // No row matches yet, so this call inserts one. The next call differs only in letter
            // case, and the test expects it to update the same row rather than add another.
            db.updateConfig("config.value", "first", "section='s' AND name='n' AND app='a'");
            db.updateConfig("config.value", "second", "section='S' AND name='N' AND app='A'");
            Assert.Equal("second", db.readConfigTable("s", "n", "a"));
            // selectConfig takes a free where clause, here without app.
            Assert.Equal("second", db.selectConfig("config.value", "section='s' and name='n'"));

            // A missing name reads as an empty string and logs an ERROR line naming the function.
            // The DEBUG level set above lets that line through.
            Assert.Equal("", db.readConfigTable("s", "missing", "a"));
            Assert.Contains("(ERROR) Unknown variable in function:readConfigTable()", File.ReadAllText(logFile));
        }

        [Fact]
        public void updateConfigSetsColumnOfOtherTable()
        {
            DBConnect db = programTests.db();
            db.Query("delete from patient_temp");
            db.Query("insert into patient_temp (hl7message) values ('old')");
            // The first argument is table.column, so updateConfig can write outside config.
            db.updateConfig("patient_temp.hl7message", "MSH|new", "hl7message is not null");
            // An empty where clause reads without a filter; patient_temp holds one row here.
            Assert.Equal("MSH|new", db.selectConfig("patient_temp.hl7message", ""));
            // A where clause is SQL as given, quoted literals included.
            db.updateConfig("patient_temp.hl7message", "MSH|newer", "hl7message = 'MSH|new'");
            Assert.Equal("MSH|newer", db.selectConfig("patient_temp.hl7message", ""));
        }

        [Fact]
        public void newDatabaseDropsTablesAndHl7CheckFollowsTable()
        {
            // The shared database must keep patient_temp.hl7message, which is why MysqlNewDatabase
            // runs only on a scratch database.
            Assert.True(programTests.db().hasPTempHL7message());
            DBConnect db = scratch("bravifen_scratch");
            db.Query("create table if not exists patient_temp (hl7message text)");
            // The test expects this to drop every table, so the table count is 0 and the
            // hl7message check turns false.
            db.MysqlNewDatabase();
            Assert.Equal("0", db.Query("select count(*) from information_schema.tables where table_schema='bravifen_scratch'")["count"][0]);
            Assert.False(db.hasPTempHL7message());
        }

        [Fact]
        public void importLandsInOwnDatabase()
        {
            DBConnect db = scratch("bravifen_import");
            db.Query("drop table if exists imported");
            // The dump creates another database and switches to it. The assertions expect the rows
            // to land in this DBConnect's own database anyway, with bravifen_other never created.
            db.MysqlImportProcess(
                "CREATE DATABASE /*!32312 IF NOT EXISTS*/ `bravifen_other` /*!40100 DEFAULT CHARACTER SET utf8mb4 */;\n" +
                "USE `bravifen_other`;\n" +
                "CREATE TABLE imported (id INT);\n" +
                "INSERT INTO imported VALUES (7);\n");
            Assert.Equal("7", programTests.db().Query("select id from bravifen_import.imported")["id"][0]);
            Assert.Equal("0", db.Query("select count(*) from information_schema.schemata where schema_name='bravifen_other'")["count"][0]);
        }

        [Fact]
        public void loggerFiltersByLevel()
        {
            Logger.setup("", "");
            // After an empty setup, Log must throw; Assert.Throws matches the exact type
            // Exception.
            Assert.Throws<Exception>(() => Logger.Log("too early"));

            logTo("ERROR");
            Logger.Log("kept error", LogLevel.Error);
            Logger.Log("dropped info", LogLevel.Info);
            // An unknown level name is expected to keep Info and drop Debug. A Log call with no
            // level writes as INFO.
            Logger.setLogLevel("unknown");
            Logger.Log("kept info");
            Logger.Log("dropped debug", LogLevel.Debug);
            string[] lines = File.ReadAllLines(logFile);
            Assert.Equal(2, lines.Length);
            // Each line starts with the date as yyyy/MM/dd and the time, then the level in
            // parentheses, then the message.
            Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d.* \(ERROR\) kept error$", lines[0]);
            Assert.EndsWith(" (INFO) kept info", lines[1]);
        }
    }
}
