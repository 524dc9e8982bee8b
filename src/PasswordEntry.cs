/*
 * Stored record shape: LiteDB id, address, and password.
 */
namespace MailCrypt.DB
{
    public class PasswordEntry
    {
        public int Id { get; set; }
        public string EMail { get; set; }
        public string Password { get; set; }
    }
}
