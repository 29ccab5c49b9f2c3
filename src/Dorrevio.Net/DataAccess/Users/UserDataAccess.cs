using System;

namespace Dorrevio.Net.DataAccess.Users
{
  public class UserDataAccess : DataAccessBase
  {
    public bool IsEnabledUser(string username, string password)
    {
      return Convert.ToInt32(Execute(true, "SELECT COUNT(*) FROM users WHERE username = @username AND password = SHA2(@password, 256) AND enabled = 1",
        ("@username", username), ("@password", password))) > 0;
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
