/*
 * Contract for turning user credentials into an AuthenticationTicket.
 */
using Dorrevio.Net.Models.Security.Authentication;

namespace Dorrevio.Net.Managers.Security
{
  public interface IAuthenticationManager
  {
    AuthenticationTicket Authenticate(AppUserCredentials credentials);
  }
}
