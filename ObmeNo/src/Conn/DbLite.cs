/*
 * Stores the app's small persistent state in a local SQLite file: update, activity,
 * remembered-login, login, first-login and last-check-time records. GetDatabaseInstance opens a
 * connection and creates any missing tables, while GetDatabaseInstanceOther only opens one. The
 * Save methods upsert a row by primary key with REPLACE, and the Get methods read it back by key,
 * returning null when it is absent. Every method works on a connection the caller passes in, so
 * the caller owns opening, sharing and disposing it.
 */
using System;
using ObmeNo.AppInfo;
using ObmeNo.Dir;
using ObmeNo.Log;
using ObmeNo.Models;
using Microsoft.Data.Sqlite;

namespace ObmeNo.Conn;

public static class DbLite
{
    /// <summary>
    /// The file name is appended to the LocalAppData() result as is, with no separator inserted.
    /// Being a static field, it is evaluated once, when the class is first used.
    /// </summary>
    public static string AppLocalDataDB = DirectoryManager.LocalAppData() + "data.db";
    public static string UID { get; set; }

    /// <summary>
    /// Opens a connection and makes sure every table exists. On any exception the message is logged
    /// and the connection is still returned, possibly unopened or with only some tables created, so
    /// callers should check its State before use. The caller must dispose it.
    /// </summary>
    public static SqliteConnection GetDatabaseInstance()
    {
        var connectionString = "Data Source=" + AppLocalDataDB;
        var db = new SqliteConnection(connectionString);
        try
        {
            db.Open();
            InitializeDatabase(db);
        }
        catch (Exception ex)
        {
            HelpReport.LogInfo("Failed open database: " + ex.Message);
        }

        return db;
    }

    /// <summary>
    /// Same as GetDatabaseInstance but skips InitializeDatabase, so it relies on the tables already
    /// existing in the same file; on a new file, later queries fail with a missing-table error.
    /// </summary>
    public static SqliteConnection GetDatabaseInstanceOther()
    {
        var connectionString = "Data Source=" + AppLocalDataDB;
        var db = new SqliteConnection(connectionString);
        try
        {
            db.Open();
        }
        catch (Exception ex)
        {
            HelpReport.LogInfo("Failed open database: " + ex.Message);
        }

        return db;
    }

    /// <summary>
    /// Each CREATE TABLE IF NOT EXISTS leaves an existing table and its rows untouched, so running
    /// this on every open does no harm; a table that already exists with other columns is not
    /// altered. No table references another, so the order of creation does not matter.
    /// </summary>
    public static void InitializeDatabase(SqliteConnection db)
    {
        var createAppUpdateTableCmd = @"
            CREATE TABLE IF NOT EXISTS AppUpdate (
                ID INTEGER PRIMARY KEY,
                IsAppUpdate BOOLEAN NOT NULL,
                RemindUpdate INTEGER,
                PosX INTEGER,
                PosY INTEGER,
                Url TEXT
            );";
        var createAppActivityTableCmd = @"
            CREATE TABLE IF NOT EXISTS AppActivity (
                ID INTEGER PRIMARY KEY,
                IsOpenedApp BOOLEAN NOT NULL,
                CurrentPID INTEGER,
                OtherPID INTEGER
            );";
        var createRememberLoginDataTableCmd = @"
            CREATE TABLE IF NOT EXISTS RememberLoginData (
                ID INTEGER PRIMARY KEY,
                Username TEXT,
                Password TEXT,
                IsRemember BOOLEAN NOT NULL,
                Uid TEXT
            );";
        var createLoginDataTableCmd = @"
            CREATE TABLE IF NOT EXISTS LoginData (
                ID INTEGER PRIMARY KEY,
                IsLoggedIn BOOLEAN NOT NULL,
                Uid TEXT
            );";
        var createFirstLoginTableCmd = @"
            CREATE TABLE IF NOT EXISTS FirstLogin (
                ID INTEGER PRIMARY KEY,
                IsFirstTime BOOLEAN NOT NULL
            );";
        var createLastCheckTimeTableCmd = @"
            CREATE TABLE IF NOT EXISTS LastCheckTime (
                ID INTEGER PRIMARY KEY,
                LastCheckTime TEXT NOT NULL
            );";

        // Each statement runs as its own command. An exception from one skips the rest and is
        // caught in GetDatabaseInstance.
        using (var cmd = new SqliteCommand(createAppUpdateTableCmd, db))
        {
            cmd.ExecuteNonQuery();
        }

        using (var cmd = new SqliteCommand(createAppActivityTableCmd, db))
        {
            cmd.ExecuteNonQuery();
        }

        using (var cmd = new SqliteCommand(createRememberLoginDataTableCmd, db))
        {
            cmd.ExecuteNonQuery();
        }

        using (var cmd = new SqliteCommand(createLoginDataTableCmd, db))
        {
            cmd.ExecuteNonQuery();
        }

        using (var cmd = new SqliteCommand(createFirstLoginTableCmd, db))
        {
            cmd.ExecuteNonQuery();
        }

        using (var cmd = new SqliteCommand(createLastCheckTimeTableCmd, db))
        {
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// REPLACE deletes any row with the same ID and inserts the new one, so saving twice with ID 1
    /// leaves a single row holding the second values. GetAppUpdate reads back only the row whose ID
    /// equals AppVersion.AppID.
    /// </summary>
    public static void SaveAppUpdate(SqliteConnection db, AppUpdate appupdate)
    {
        using (var cmd = new SqliteCommand(
                   "REPLACE INTO AppUpdate (ID, IsAppUpdate, RemindUpdate, PosX, PosY, Url) VALUES (@ID, @IsAppUpdate, @RemindUpdate, @PosX, @PosY, @Url)",
                   db))
        {
            cmd.Parameters.AddWithValue("@ID", appupdate.ID);
            // A bool is stored as the SQLite integer 1 or 0, and GetAppUpdate turns it back with
            // Convert.ToBoolean.
            cmd.Parameters.AddWithValue("@IsAppUpdate", appupdate.IsAppUpdate);
            cmd.Parameters.AddWithValue("@RemindUpdate", appupdate.RemindUpdate);
            cmd.Parameters.AddWithValue("@PosX", appupdate.PosX);
            cmd.Parameters.AddWithValue("@PosY", appupdate.PosY);
            cmd.Parameters.AddWithValue("@Url", appupdate.Url);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts by activity.ID. GetAppActivity reads only the row keyed by AppVersion.AppID, so the
    /// ID saved here must match it to be found.
    /// </summary>
    public static void SaveAppActivity(SqliteConnection db, AppActivity activity)
    {
        using (var cmd = new SqliteCommand(
                   "REPLACE INTO AppActivity (ID, IsOpenedApp, CurrentPID, OtherPID) VALUES (@ID, @IsOpenedApp, @CurrentPID, @OtherPID)",
                   db))
        {
            cmd.Parameters.AddWithValue("@ID", activity.ID);
            cmd.Parameters.AddWithValue("@IsOpenedApp", activity.IsOpenedApp);
            cmd.Parameters.AddWithValue("@CurrentPID", activity.CurrentPID);
            cmd.Parameters.AddWithValue("@OtherPID", activity.OtherPID);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts the remembered credentials by ID. GetRememberLogin reads only ID 1, so only a row
    /// saved with ID 1 is ever read back.
    /// </summary>
    public static void RememberLoginData(SqliteConnection db, RememberLogin rememberLogin)
    {
        using (var cmd = new SqliteCommand(
                   "REPLACE INTO RememberLoginData (ID, Username, Password, IsRemember, Uid) VALUES (@ID, @Username, @Password, @IsRemember, @Uid)",
                   db))
        {
            cmd.Parameters.AddWithValue("@ID", rememberLogin.ID);
            cmd.Parameters.AddWithValue("@Username", rememberLogin.Username);
            cmd.Parameters.AddWithValue("@Password", rememberLogin.Password);
            cmd.Parameters.AddWithValue("@IsRemember", rememberLogin.IsRemember);
            cmd.Parameters.AddWithValue("@Uid", rememberLogin.Uid);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts login state by ID. GetLoginData reads only ID 1, and LogoutLoginData later updates
    /// the row with the ID it is given.
    /// </summary>
    public static void SaveLoginData(SqliteConnection db, LoginData loginData)
    {
        using (var cmd = new SqliteCommand(
                   "REPLACE INTO LoginData (ID, IsLoggedIn, Uid) VALUES (@ID, @IsLoggedIn, @Uid)",
                   db))
        {
            cmd.Parameters.AddWithValue("@ID", loginData.ID);
            cmd.Parameters.AddWithValue("@IsLoggedIn", loginData.IsLoggedIn);
            cmd.Parameters.AddWithValue("@Uid", loginData.Uid);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Upserts by ID, while GetFirstLogin reads only ID 1.
    /// </summary>
    public static void SaveFirstLogin(SqliteConnection db, FirstLogin firstLogin)
    {
        using (var cmd = new SqliteCommand(
                   "REPLACE INTO FirstLogin (ID, IsFirstTime) VALUES (@ID, @IsFirstTime)",
                   db))
        {
            cmd.Parameters.AddWithValue("@ID", firstLogin.ID);
            cmd.Parameters.AddWithValue("@IsFirstTime", firstLogin.IsFirstTime);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The ID is fixed at 1, so the table holds at most one row and each call overwrites the
    /// previous value. The string is stored as given, and GetLastCheckTime returns it unchanged, so
    /// the caller sets its format.
    /// </summary>
    public static void SaveLastCheckTime(SqliteConnection db, string lastCheckTime)
    {
        using (var cmd = new SqliteCommand(
                   "REPLACE INTO LastCheckTime (ID, LastCheckTime) VALUES (@ID, @LastCheckTime)",
                   db))
        {
            cmd.Parameters.AddWithValue("@ID", 1);
            cmd.Parameters.AddWithValue("@LastCheckTime", lastCheckTime);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Uses UPDATE rather than REPLACE, so when no row has loginData.ID nothing is written and no
    /// row is created. Only IsLoggedIn comes from the argument; Uid is set to an empty string
    /// whatever loginData.Uid holds.
    /// </summary>
    public static void LogoutLoginData(SqliteConnection db, LoginData loginData)
    {
        using (var cmd = new SqliteCommand("UPDATE LoginData SET IsLoggedIn = @IsLoggedIn, Uid = '' WHERE ID = @ID", db))
        {
            cmd.Parameters.AddWithValue("@IsLoggedIn", loginData.IsLoggedIn);
            cmd.Parameters.AddWithValue("@ID", loginData.ID);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Reads the row whose ID is AppVersion.AppID, or returns null when there is none.
    /// RemindUpdate, PosX and PosY allow NULL, but Convert.ToInt32 throws on a database NULL, so
    /// the row must have been saved with these set. A NULL Url becomes an empty string.
    /// </summary>
    public static AppUpdate GetAppUpdate(SqliteConnection db)
    {
        using (var cmd =
               new SqliteCommand(
                   "SELECT ID, IsAppUpdate, RemindUpdate, PosX, PosY, Url FROM AppUpdate WHERE ID = @ID", db))
        {
            cmd.Parameters.AddWithValue("@ID", AppVersion.AppID);
            // The reader is disposed when the enclosing block exits, including through the early
            // return.
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var appupdate = new AppUpdate
                {
                    ID = Convert.ToInt32(reader["ID"]),
                    IsAppUpdate = Convert.ToBoolean(reader["IsAppUpdate"]),
                    RemindUpdate = Convert.ToInt32(reader["RemindUpdate"]),
                    PosX = Convert.ToInt32(reader["PosX"]),
                    PosY = Convert.ToInt32(reader["PosY"]),
                    Url = Convert.ToString(reader["Url"])
                };
                return appupdate;
            }
        }

        return null;
    }

    /// <summary>
    /// Same lookup as GetAppUpdate, keyed by AppVersion.AppID. A NULL CurrentPID or OtherPID makes
    /// Convert.ToInt32 throw.
    /// </summary>
    public static AppActivity GetAppActivity(SqliteConnection db)
    {
        using (var cmd =
               new SqliteCommand(
                   "SELECT ID, IsOpenedApp, CurrentPID, OtherPID FROM AppActivity WHERE ID = @ID", db))
        {
            cmd.Parameters.AddWithValue("@ID", AppVersion.AppID);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var activity = new AppActivity
                {
                    ID = Convert.ToInt32(reader["ID"]),
                    IsOpenedApp = Convert.ToBoolean(reader["IsOpenedApp"]),
                    CurrentPID = Convert.ToInt32(reader["CurrentPID"]),
                    OtherPID = Convert.ToInt32(reader["OtherPID"])
                };
                return activity;
            }
        }

        return null;
    }

    /// <summary>
    /// Always reads ID 1. Convert.ToString turns a NULL Username, Password or Uid into an empty
    /// string. IsRemember is declared NOT NULL, so Convert.ToBoolean never meets a NULL there.
    /// </summary>
    public static RememberLogin GetRememberLogin(SqliteConnection db)
    {
        using (var cmd =
               new SqliteCommand(
                   "SELECT ID, Username, Password, IsRemember, Uid FROM RememberLoginData WHERE ID = @ID", db))
        {
            cmd.Parameters.AddWithValue("@ID", 1);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var rememberLogin = new RememberLogin
                {
                    ID = Convert.ToInt32(reader["ID"]),
                    Username = Convert.ToString(reader["Username"]),
                    Password = Convert.ToString(reader["Password"]),
                    IsRemember = Convert.ToBoolean(reader["IsRemember"]),
                    Uid = Convert.ToString(reader["Uid"])
                };
                return rememberLogin;
            }
        }

        return null;
    }

    /// <summary>
    /// Reads ID 1. After LogoutLoginData has run on that row, Uid comes back as an empty string
    /// rather than null.
    /// </summary>
    public static LoginData GetLoginData(SqliteConnection db)
    {
        using (var cmd =
               new SqliteCommand("SELECT ID, IsLoggedIn, Uid FROM LoginData WHERE ID = @ID", db))
        {
            cmd.Parameters.AddWithValue("@ID", 1);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var loginData = new LoginData
                {
                    ID = Convert.ToInt32(reader["ID"]),
                    IsLoggedIn = Convert.ToBoolean(reader["IsLoggedIn"]),
                    Uid = Convert.ToString(reader["Uid"])
                };
                return loginData;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when no row with ID 1 exists, which callers can tell apart from a stored
    /// IsFirstTime of false.
    /// </summary>
    public static FirstLogin GetFirstLogin(SqliteConnection db)
    {
        using (var cmd =
               new SqliteCommand("SELECT ID, IsFirstTime FROM FirstLogin WHERE ID = @ID",
                   db))
        {
            cmd.Parameters.AddWithValue("@ID", 1);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var firstLogin = new FirstLogin
                {
                    ID = Convert.ToInt32(reader["ID"]),
                    IsFirstTime = Convert.ToBoolean(reader["IsFirstTime"])
                };
                return firstLogin;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns only the stored text for ID 1, or null when nothing has been saved yet. The column
    /// is NOT NULL, so a row that exists always yields its stored text.
    /// </summary>
    public static string GetLastCheckTime(SqliteConnection db)
    {
        using (var cmd =
               new SqliteCommand("SELECT ID, LastCheckTime FROM LastCheckTime WHERE ID = @ID",
                   db))
        {
            cmd.Parameters.AddWithValue("@ID", 1);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var lastCheckTime = Convert.ToString(reader["LastCheckTime"]);
                return lastCheckTime;
            }
        }

        return null;
    }
}
