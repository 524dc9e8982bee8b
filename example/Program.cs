/*
 * Opens an encrypted password file with a passphrase, returns 1 on too few arguments or a failed
 * check, optionally stores one address and password, then prints each stored entry.
 */
using System;
using MailCrypt.DB;

//Usage: dotnet run --project example -- FILE PASSPHRASE [ADDRESS PASSWORD]
if (args.Length < 2)
{
    Console.WriteLine("Usage: dotnet run --project example -- FILE PASSPHRASE [ADDRESS PASSWORD]");
    return 1;
}

DBHelper.setPassPhrase(args[1]);
DBHelper dbHelper = new DBHelper(args[0]);
if (!dbHelper.CheckDBPassword())
{
    Console.WriteLine("Wrong passphrase for " + args[0]);
    return 1;
}

if (args.Length >= 4)
{
    dbHelper.SetValue(args[2], args[3]);
}

foreach (string address in dbHelper.GetMailEntries())
{
    Console.WriteLine(address + ": " + dbHelper.GetValue(address));
}
return 0;
