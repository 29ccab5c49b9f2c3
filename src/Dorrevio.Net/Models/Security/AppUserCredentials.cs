namespace Dorrevio.Net.Models.Security.Authentication
{
  public class AppUserCredentials
  {
    public string Username { get; set; }
    public string Password { get; set; }
  }

  /// <summary>
  /// The outcome of a sign-in.
  /// </summary>
  public class AuthenticationTicket
  {
    public bool IsAuthenticated { get; set; }
  }
}
