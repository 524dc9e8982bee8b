/*
 * Stores e-mail address and password pairs in a password-protected LiteDB file, opening a new
 * shared-mode connection for each operation. The passphrase sits in a static field that every
 * instance shares, so setPassPhrase and ChangePassword affect all helpers. The connection string
 * property reads that passphrase again on each access. Lookups compare addresses
 * case-insensitively, and several paths remove case-variant duplicates, keeping the first record
 * found. A DataTable view lets callers edit entries, and UpdateValues turns the original and
 * edited tables into deletes, updates and inserts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using System.IO;
using System.Data;

namespace MailCrypt.DB
{
    public class DBHelper
    {
        /// <summary>
        /// Set once by the constructor; only its full path is read, for the connection string.
        /// </summary>
        private FileInfo fiDatabaseFile;
        /// <summary>
        /// Builds a new ConnectionString on every read, so a caller may change the returned
        /// object's Password, as CheckDBPassword does, without touching the shared passphrase.
        /// </summary>
        private ConnectionString connectionString
        {
            get
            {
                return new ConnectionString() { Filename = fiDatabaseFile.FullName, Password = passPhrase, Connection = ConnectionType.Shared };
            }
        }

        /// <summary>
        /// Static, so every DBHelper opens its file with the same passphrase until setPassPhrase or
        /// ChangePassword replaces it.
        /// </summary>
        private static string passPhrase = defaultPassPhrase;
        /// <summary>
        /// Used when no passphrase has been set or when setPassPhrase receives null or an empty
        /// string.
        /// </summary>
        private const string defaultPassPhrase = @"DEFAULT_PASSPHRASE_PLACEHOLDER";

        /// <summary>
        /// Set the PassPhrase for encryption, null or empty string will reset to default password.
        /// </summary>
        public static void setPassPhrase(string p)
        {
            if (string.IsNullOrEmpty(p))
            {
                passPhrase = defaultPassPhrase;
            }
            else
            {
                passPhrase = p;
            }
        }

        /// <summary>
        /// Constructor with FilePath
        /// </summary>
        public DBHelper(string dbFilePath)
        {
            // FileInfo only resolves the full path here; nothing checks that the file exists.
            fiDatabaseFile = new FileInfo(dbFilePath);
        }

        /// <summary>
        /// Get password from DB for EMail Address.
        /// </summary>
        public string GetValue(string key)
        {
            PasswordEntry result = null;

            using (var db = new LiteDatabase(connectionString))
            {
                var col = db.GetCollection<PasswordEntry>("passwordEntries");

                //Ensure that the Index is existent
                col.EnsureIndex(x => x.EMail);

                //Delete double entries
                if (col.Find(p => p.EMail.ToLower() == key.ToLower()).Count() > 1)
                {
                    int idToKeep = col.Find(p => p.EMail.ToLower() == key.ToLower()).First().Id;
                    col.DeleteMany(p => p.EMail.ToLower() == key.ToLower() && p.Id != idToKeep);
                }

                //Get existing entry.
                result = col.Find(p => p.EMail.ToLower() == key.ToLower()).SingleOrDefault();
                if (result == null)
                {
                    // An unknown address yields an empty string rather than null.
                    return "";
                }
                else
                {
                    return result.Password;
                }
            }
        }

        /// <summary>
        /// Change Password on Database file.
        /// </summary>
        public void ChangePassword(string newPassword)
        {
            using (var db = new LiteDatabase(connectionString))
            {
                try
                {
                    // Rebuild rewrites the whole file, encrypted under the new password.
                    db.Rebuild(new LiteDB.Engine.RebuildOptions() { Password = newPassword });
                }
                catch (LiteException)
                {
                    //LiteDB 5 re-opens the rebuilt file with the old password and throws, though the file is written under the new one
                    if (!CheckDBPassword(newPassword))
                    {
                        throw;
                    }
                }
            }
            // Reached only when the rebuild succeeded or the new password was confirmed to open
            // the file. A rethrow above leaves the shared passphrase unchanged.
            setPassPhrase(newPassword);
        }

        /// <summary>
        /// Save PasswordEntry to DB.
        /// </summary>
        public void SetValue(string key, string value)
        {
            // A null or empty address is ignored without writing anything.
            if(string.IsNullOrEmpty(key))
                return;

            PasswordEntry result = null;

            using (var db = new LiteDatabase(connectionString))
            {
                var col = db.GetCollection<PasswordEntry>("passwordEntries");

                //Ensure that the Index is existent
                col.EnsureIndex(x => x.EMail);

                //Get existing or create new entry.
                result = col.Find(p => p.EMail.ToLower() == key.ToLower()).SingleOrDefault();
                if (result == null)
                {
                    // A new entry keeps the key's casing. An existing match keeps its stored
                    // casing even when the key differs in case.
                    result = new PasswordEntry();
                    result.EMail = key;
                }

                //Set password.
                result.Password = value;
                // Inserts the new entry or overwrites the password of the found one.
                col.Upsert(result);
            }
        }

        /// <summary>
        /// Checks if the current configured Password is the passoword for the database.
        /// </summary>
        public bool CheckDBPassword()
        {
            // Tests the shared static passphrase.
            return CheckDBPassword(passPhrase);

        }

        /// <summary>
        /// Checks if the passed Password is the passoword for the database.
        /// </summary>
        public bool CheckDBPassword(string passPhrase)
        {
            try
            {
                // The parameter hides the static field, so the fresh connection string copy is
                // given the passphrase under test.
                var connStr = this.connectionString;
                connStr.Password = passPhrase;

                using (var db = new LiteDatabase(connStr))
                {
                    // Get a collection (or create, if doesn't exist)
                    var col = db.GetCollection<PasswordEntry>("passwordEntries");

                    //Ensure that the Index is existent
                    col.EnsureIndex(x => x.EMail);
                }
                // Opening the file and touching the collection succeeded, so the password fits.
                return true;
            }
            catch (LiteException lEx)
            {
                // Only a wrong password maps to false; any other LiteDB error propagates to the
                // caller.
                if (lEx.ErrorCode == LiteException.INVALID_PASSWORD)         //LiteDB throws this ErrorCode if there is a wrong password
                {
                    return false;
                }
                else
                {
                    throw lEx;
                }
            }
            
            
        }

        /// <summary>
        /// Get list of the email addresses of the passwords stored in the database.
        /// </summary>
        public List<string> GetMailEntries()
        {
            List<string> listResult = new List<string>();

            List<PasswordEntry> passwordEntries = new List<PasswordEntry>();
            using (var db = new LiteDatabase(connectionString))
            {
                var col = db.GetCollection<PasswordEntry>("passwordEntries");
                col.EnsureIndex(x => x.EMail);
                // Entries are read inside the connection and sorted by address; only the addresses
                // are returned.
                passwordEntries = col.FindAll().OrderBy(p => p.EMail).ToList();
            }

            foreach(PasswordEntry pEntry in passwordEntries)
            {
                listResult.Add(pEntry.EMail);
            }


            return listResult;
        }

        /// <summary>
        /// Returns the password fields of the database as table for edit.
        /// </summary>
        public DataTable DataTable
        {
            get {


                List<PasswordEntry> passwordEntries = new List<PasswordEntry>();
                using (var db = new LiteDatabase(connectionString))
                {
                    var col = db.GetCollection<PasswordEntry>("passwordEntries");
                    col.EnsureIndex(x => x.EMail);
                    passwordEntries = col.FindAll().OrderBy(p => p.EMail).ToList();
                }

                DataTable dtResult = new DataTable();
                // Column order matters because UpdateValues reads the address from index 0 and the
                // password from index 1.
                dtResult.Columns.Add("Empfänger");
                dtResult.Columns.Add("Passwort");

                foreach (PasswordEntry pEntry in passwordEntries)
                {
                    dtResult.Rows.Add(pEntry.EMail, pEntry.Password);
                }


                return dtResult;
            }
        }
        
        /// <summary>
        /// Update Database values from orignal and changed table.
        /// </summary>
        public void UpdateValues(DataTable dtOriginalValues, DataTable dtChangedValues)
        {
            // Both tables must have the layout produced by the DataTable property: address first,
            // password second.
            List<PasswordEntry> originalEntries = new List<PasswordEntry>();
            List<PasswordEntry> changedEntries = new List<PasswordEntry>();
            foreach (DataRow row in dtChangedValues.Rows)
            {
                string key = "";
                string value = "";
                // Edited rows without an address are skipped, and a missing password becomes an
                // empty string.
                if (row[0].GetType() != typeof(DBNull))
                {
                    key = (string)row[0];
                    if(row[1].GetType() != typeof(DBNull))
                    {
                        value = (string)row[1];
                    }

                    PasswordEntry pEntry = new PasswordEntry();
                    pEntry.EMail = key;
                    pEntry.Password = value;

                    // The first row for an address, compared case-insensitively, wins; later rows
                    // with the same address are dropped.
                    if (changedEntries.Count(p => p.EMail == pEntry.EMail) == 0)
                    {
                        if (changedEntries.Count(p => p.EMail.ToLower() == pEntry.EMail.ToLower()) <= 0)
                        {
                            changedEntries.Add(pEntry);
                        }
                    }
                }
            }

            foreach (DataRow row in dtOriginalValues.Rows)
            {
                string key = "";
                string value = "";
                // Unlike the edited rows, an original row with no address is kept with an empty
                // address.
                if (row[0].GetType() != typeof(DBNull))
                {
                    key = (string)row[0];
                }
                if (row[1].GetType() != typeof(DBNull))
                {
                    value = (string)row[1];
                }

                PasswordEntry pEntry = new PasswordEntry();
                pEntry.EMail = key;
                pEntry.Password = value;

                if (originalEntries.Count(p => p.EMail.ToLower() == pEntry.EMail.ToLower()) <= 0)
                {
                    originalEntries.Add(pEntry);
                }
            }

            // Example: original {a: p1, b: p2} and edited {a: p9, c: p3} delete b, update a to p9,
            // and then insert c in the loop below. Each operation opens its own connection.
            foreach (PasswordEntry entry in originalEntries)
            {
                if (changedEntries.Count(p => p.EMail == entry.EMail) == 0)
                {
                    //Delete
                    using (var db = new LiteDatabase(connectionString))
                    {
                        var col = db.GetCollection<PasswordEntry>("passwordEntries");

                        col.DeleteMany(p => p.EMail == entry.EMail);
                    }
                }
                else
                {
                    if (changedEntries.Count(p => p.EMail == entry.EMail && p.Password == entry.Password) == 0)
                    {
                        //Update
                        using (var db = new LiteDatabase(connectionString))
                        {
                            var col = db.GetCollection<PasswordEntry>("passwordEntries");
                            col.EnsureIndex(x => x.EMail);

                            // Changes the first stored record with this exact address; Single
                            // finds exactly one edited entry, because that list holds each address
                            // once.
                            var updEntry = col.FindOne(p => p.EMail == entry.EMail);
                            updEntry.Password = changedEntries.Single(p => p.EMail == entry.EMail).Password;
                            col.Update(updEntry);
                        }
                    }
                }
            }

            // Edited addresses missing from the original table are inserted as new records.
            foreach (PasswordEntry entry in changedEntries)
            {
                if (originalEntries.Count(p => p.EMail == entry.EMail) == 0)
                {
                    //Insert
                    using (var db = new LiteDatabase(connectionString))
                    {
                        var col = db.GetCollection<PasswordEntry>("passwordEntries");

                        PasswordEntry newEntry = new PasswordEntry();
                        newEntry.EMail = entry.EMail;
                        newEntry.Password = entry.Password;
                        col.Insert(newEntry);
                    }
                }
            }

            FixDoubleEntries();
        }

        public List<string> FindDoubleEntries()
        {
            List<string> listResult = new List<string>();
            using (var db = new LiteDatabase(connectionString))
            {
                var col = db.GetCollection<PasswordEntry>("passwordEntries");

                var allEntries = col.FindAll();

                // Groups by lower-cased address and returns the stored address of every entry
                // after the first in each group. For "A@x", "a@x" and "a@X" the result holds "a@x"
                // and "a@X".
                listResult = (from g in allEntries
                              group g by g.EMail.ToLower() into grp
                              where grp.Count() > 1
                              from grpEntries in grp.Skip(1)
                              select grpEntries.EMail).ToList();

            }
            return listResult;
        }

        public void FixDoubleEntries()
        {
            using (var db = new LiteDatabase(connectionString))
            {
                var col = db.GetCollection<PasswordEntry>("passwordEntries");

                var allEntries = col.FindAll();

                var dblEntries = (from g in allEntries
                                  group g by g.EMail.ToLower() into grp
                                  where grp.Count() > 1
                                  from grpEntries in grp.Skip(1)
                                  select grpEntries);

                foreach (var dblEntry in dblEntries)
                {
                    // Deletes by Id, so only the extra records go and the first of each group
                    // survives.
                    col.DeleteMany(p => p.Id == dblEntry.Id);
                }

            }
        }
    }
}
