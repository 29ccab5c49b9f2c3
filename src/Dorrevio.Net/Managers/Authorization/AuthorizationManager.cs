/*
 * Wraps an AuthorizationDataAccess supplied by the caller; the tests build one and hand it to
 * AgentManager.
 */
using Dorrevio.Net.DataAccess.Security.Authorization;

namespace Dorrevio.Net.Managers.Authorization
{
  public class AuthorizationManager
  {
    private readonly AuthorizationDataAccess _authorizationDataAccess;

    public AuthorizationManager(AuthorizationDataAccess authorizationDataAccess)
    {
      _authorizationDataAccess = authorizationDataAccess;
    }
  }
}
