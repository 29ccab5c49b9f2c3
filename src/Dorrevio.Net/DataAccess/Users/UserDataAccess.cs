/*
 * Checks passwords against the stored PBKDF2 hash of enabled users, and sets the enabled flag or
 * clears the identity token on every matching row.
 */
using System;
using System.Security.Cryptography;

namespace Dorrevio.Net.DataAccess.Users
{
  public class UserDataAccess : DataAccessBase
  {
    /// <summary>
    /// The stored password is "salt:hash" in hex: a PBKDF2-SHA256 hash of 32 bytes, 600000 rounds, salted per user.
    /// </summary>
    public bool IsEnabledUser(string username, string password)
    {
      // No row, or a disabled user, gives null, so the split yields one empty part and the check
      // below returns false.
      string[] stored = ((Execute(true, "SELECT password FROM users WHERE username = @username AND enabled = 1", ("@username", username)) as string) ?? "").Split(':');
      // The length test runs before any hex decoding; FixedTimeEquals takes the same time wherever
      // the bytes differ, and returns false for unequal lengths.
      return stored.Length == 2 && CryptographicOperations.FixedTimeEquals(Convert.FromHexString(stored[1]),
        Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromHexString(stored[0]), 600000, HashAlgorithmName.SHA256, 32));
    }

    public void SetCloudAccountEnabled(int cloudAccountId, bool enabled)
    {
      Execute(false, "UPDATE users SET enabled = @enabled WHERE cloud_account_id = @cloudAccountId",
        ("@cloudAccountId", cloudAccountId), ("@enabled", enabled));
    }

    public void ClearToken(string tokenId)
    {
      Execute(false, "UPDATE users SET identity_token = NULL WHERE identity_token = @tokenId", ("@tokenId", tokenId));
    }

    public void SetUserEnabled(string username, bool enabled)
    {
      Execute(false, "UPDATE users SET enabled = @enabled WHERE username = @username", ("@username", username), ("@enabled", enabled));
    }
  }
}
