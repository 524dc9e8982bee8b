/*
 * Tests DBHelper against its own LiteDB file in a fresh temporary directory. The constructor sets
 * the static passphrase to "secret" and Dispose resets it and deletes the directory.
 * InsertDirectly writes rows through LiteDB itself to create case-differing duplicates, which
 * SetValue would merge. The tests cover case-insensitive lookup, passphrase defaults,
 * re-encryption, sorting, DataTable sync and duplicate handling.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using LiteDB;
using MailCrypt.DB;
using Xunit;

namespace MailCrypt.DB.Tests
{
    //One class: the passphrase is static, so these tests must not run in parallel.
    public class DBHelperTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives the Guid without hyphens, and xUnit builds one instance per test,
        /// so no two tests share a file.
        /// </summary>
        private readonly string directory = Path.Combine(Path.GetTempPath(), "MailCrypt.DB.Tests." + Guid.NewGuid().ToString("N"));
        private readonly string dbFile;

        public DBHelperTests()
        {
            Directory.CreateDirectory(directory);
            dbFile = Path.Combine(directory, "passwords.db");
            DBHelper.setPassPhrase("secret");
        }

        public void Dispose()
        {
            // Restores the default passphrase so the next test does not inherit one that was
            // changed, then removes the directory with the database file.
            DBHelper.setPassPhrase(null);
            Directory.Delete(directory, true);
        }

        //Doubles can only be made past DBHelper, with the same passphrase.
        private void InsertDirectly(params string[] addresses)
        {
            // Uses the same password as the constructor's passphrase, so DBHelper can read these
            // rows afterwards.
            var connStr = new ConnectionString() { Filename = dbFile, Password = "secret", Connection = ConnectionType.Shared };
            using (var db = new LiteDatabase(connStr))
            {
                var col = db.GetCollection<PasswordEntry>("passwordEntries");
                foreach (string address in addresses)
                {
                    // The password records which address a row was inserted for, so tests can tell
                    // which duplicate survived.
                    col.Insert(new PasswordEntry() { EMail = address, Password = "pw " + address });
                }
            }
        }

        [Fact]
        public void SetPassPhrase_NullOrEmptyMeansTheDefault()
        {
            DBHelper dbHelper = new DBHelper(dbFile);
            // Data written under the empty passphrase fails a check under "other" but passes under
            // null, so null and empty both mean the same default.
            DBHelper.setPassPhrase("");
            dbHelper.SetValue("a@example.org", "1");

            DBHelper.setPassPhrase("other");
            Assert.False(dbHelper.CheckDBPassword());
            DBHelper.setPassPhrase(null);
            Assert.True(dbHelper.CheckDBPassword());
        }

        [Fact]
        public void SetValue_UpdatesAnyCaseAndIgnoresEmptyAddress()
        {
            DBHelper dbHelper = new DBHelper(dbFile);
            dbHelper.SetValue("Bob@Example.org", "old");
            dbHelper.SetValue("bob@example.org", "new");
            // Empty and null addresses store nothing, so only one entry is left.
            dbHelper.SetValue("", "none");
            dbHelper.SetValue(null, "none");

            // The first spelling is kept; the lower-case call only replaced its password.
            Assert.Equal(new List<string>() { "Bob@Example.org" }, dbHelper.GetMailEntries());
            Assert.Equal("new", dbHelper.GetValue("Bob@Example.org"));
        }

        [Fact]
        public void GetValue_AnyCaseUnknownEmptyAndRemovesDoubles()
        {
            InsertDirectly("bob@example.org", "BOB@example.org");
            DBHelper dbHelper = new DBHelper(dbFile);

            // Lookup ignores case and returns the first inserted duplicate; the following list
            // shows that GetValue also dropped the second one.
            Assert.Equal("pw bob@example.org", dbHelper.GetValue("Bob@Example.ORG"));
            Assert.Equal(new List<string>() { "bob@example.org" }, dbHelper.GetMailEntries());
            // An unknown address yields an empty string, not null.
            Assert.Equal("", dbHelper.GetValue("nobody@example.org"));
        }

        [Fact]
        public void CheckDBPassword_RightIsTrueWrongIsFalse()
        {
            DBHelper dbHelper = new DBHelper(dbFile);
            dbHelper.SetValue("a@example.org", "1");

            Assert.True(dbHelper.CheckDBPassword());
            // The overload tests a given passphrase instead of the static one.
            Assert.True(dbHelper.CheckDBPassword("secret"));
            Assert.False(dbHelper.CheckDBPassword("wrong"));
        }

        [Fact]
        public void ChangePassword_ReencryptsFileAndKeepsEntries()
        {
            DBHelper dbHelper = new DBHelper(dbFile);
            dbHelper.SetValue("a@example.org", "1");

            dbHelper.ChangePassword("newsecret");

            Assert.True(dbHelper.CheckDBPassword("newsecret"));
            Assert.False(dbHelper.CheckDBPassword("secret"));
            // After ChangePassword the argument-less check still passes, so the static passphrase
            // now matches "newsecret".
            Assert.True(dbHelper.CheckDBPassword());
            Assert.Equal("1", dbHelper.GetValue("a@example.org"));

            DBHelper.setPassPhrase("wrong");
            // With a wrong current passphrase the change throws, and the file stays encrypted
            // under "newsecret".
            Assert.Throws<LiteException>(() => dbHelper.ChangePassword("third"));
            Assert.True(dbHelper.CheckDBPassword("newsecret"));
            Assert.False(dbHelper.CheckDBPassword("third"));
        }

        [Fact]
        public void GetMailEntries_IsSorted()
        {
            DBHelper dbHelper = new DBHelper(dbFile);
            dbHelper.SetValue("c@example.org", "3");
            dbHelper.SetValue("a@example.org", "1");
            dbHelper.SetValue("b@example.org", "2");

            Assert.Equal(new List<string>() { "a@example.org", "b@example.org", "c@example.org" }, dbHelper.GetMailEntries());
        }

        [Fact]
        public void UpdateValues_DeletesUpdatesInsertsAndSkipsRowsWithoutAddress()
        {
            DBHelper dbHelper = new DBHelper(dbFile);
            dbHelper.SetValue("a@example.org", "1");
            dbHelper.SetValue("b@example.org", "2");
            dbHelper.SetValue("c@example.org", "3");

            DataTable dtOriginal = dbHelper.DataTable;
            DataTable dtChanged = dtOriginal.Copy();
            dtChanged.Rows[1]["Passwort"] = "22";
            dtChanged.Rows[0].Delete();
            dtChanged.Rows.Add("d@example.org", "4");
            dtChanged.Rows.Add(DBNull.Value, "5");
            // After AcceptChanges every row is Unchanged and the deleted "a" row is gone.
            // UpdateValues therefore sees the edits only by comparing the two tables' contents: b
            // set to 22, d added, and a row without an address.
            dtChanged.AcceptChanges();

            dbHelper.UpdateValues(dtOriginal, dtChanged);

            // "a" was deleted, "d" inserted, and the DBNull row skipped.
            Assert.Equal(new List<string>() { "b@example.org", "c@example.org", "d@example.org" }, dbHelper.GetMailEntries());
            Assert.Equal("22", dbHelper.GetValue("b@example.org"));
            Assert.Equal("3", dbHelper.GetValue("c@example.org"));
            Assert.Equal("4", dbHelper.GetValue("d@example.org"));
        }

        [Fact]
        public void FindDoubleEntries_ListsTheExtraEntries()
        {
            InsertDirectly("a@example.org", "A@example.org", "b@example.org");

            // Only the later spelling is listed, not the first of each group.
            Assert.Equal(new List<string>() { "A@example.org" }, new DBHelper(dbFile).FindDoubleEntries());
        }

        [Fact]
        public void FixDoubleEntries_KeepsTheFirstEntry()
        {
            InsertDirectly("a@example.org", "A@example.org", "b@example.org");
            DBHelper dbHelper = new DBHelper(dbFile);

            dbHelper.FixDoubleEntries();

            Assert.Empty(dbHelper.FindDoubleEntries());
            Assert.Equal(new List<string>() { "a@example.org", "b@example.org" }, dbHelper.GetMailEntries());
        }
    }
}
