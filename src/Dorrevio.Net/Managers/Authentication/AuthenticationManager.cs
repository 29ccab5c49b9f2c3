using Dorrevio.Net.DataAccess.Users;
using Dorrevio.Net.Managers.Security;
using Dorrevio.Net.Models.Security.Authentication;

namespace Dorrevio.Net.Managers.Authentication
{
  /// <summary>
  /// Signs in a CBU user: only an enabled user with that username and password.
  /// </summary>
  public class AuthenticationManager : IAuthenticationManager
  {
    private readonly UserDataAccess _userDataAccess = new UserDataAccess();

    public AuthenticationTicket Authenticate(AppUserCredentials credentials)
    {
      return new AuthenticationTicket
      {
        IsAuthenticated = _userDataAccess.IsEnabledUser(credentials.Username, credentials.Password)
      };
    }
  }
}
