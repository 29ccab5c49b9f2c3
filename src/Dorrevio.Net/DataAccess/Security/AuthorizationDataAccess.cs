/*
 * A data-access class that adds nothing to what it inherits from DataAccessBase.
 */
namespace Dorrevio.Net.DataAccess.Security.Authorization
{
  public class AuthorizationDataAccess : DataAccessBase
  {
  }
}
