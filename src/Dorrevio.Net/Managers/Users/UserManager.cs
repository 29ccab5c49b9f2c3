using Dorrevio.Net.DataAccess.Users;

namespace Dorrevio.Net.Managers.Users
{
  public interface IUserManager
  {
    void UpdateCloudAccountStatus(int cloudAccountId, bool enabled);
    void UpdateToken(string tokenId, string eventType);
    void UpdateUser(string username, string eventType, string authToken);
  }

  public class UserManager : IUserManager
  {
    private readonly UserDataAccess _userDataAccess;

    public UserManager(UserDataAccess userDataAccess)
    {
      _userDataAccess = userDataAccess;
    }

    /// <summary>
    /// Enables or disables every user of the cloud account.
    /// </summary>
    public void UpdateCloudAccountStatus(int cloudAccountId, bool enabled)
    {
      _userDataAccess.SetCloudAccountEnabled(cloudAccountId, enabled);
    }

    /// <summary>
    /// Clears the revoked identity token wherever a user keeps it.
    /// </summary>
    public void UpdateToken(string tokenId, string eventType)
    {
      _userDataAccess.ClearToken(tokenId);
    }

    /// <summary>
    /// DELETE and SUSPEND disable the user; UNSUSPEND enables it again.
    /// </summary>
    public void UpdateUser(string username, string eventType, string authToken)
    {
      if (eventType == "DELETE" || eventType == "SUSPEND")
      {
        _userDataAccess.SetUserEnabled(username, false);
      }
      else if (eventType == "UNSUSPEND")
      {
        _userDataAccess.SetUserEnabled(username, true);
      }
    }
  }
}
