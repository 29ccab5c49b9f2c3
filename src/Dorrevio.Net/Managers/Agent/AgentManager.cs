/*
 * Applies server events to machine agents. UpdateServer turns the event type into a data-access
 * call: DELETE flags the server's agents deleted, and MIGRATE moves them to the next-gen id. Any
 * other event type changes nothing.
 */
using Dorrevio.Net.DataAccess;
using Dorrevio.Net.Managers.Authorization;

namespace Dorrevio.Net.Managers.Agent
{
  public interface IAgentManager
  {
    void UpdateServer(string serverId, string eventType, string nextGenId, string publicIp, string tenantId);
  }

  public class AgentManager : IAgentManager
  {
    private readonly MachineAgentDataAccess _machineAgentDataAccess;
    private readonly AuthorizationManager _authorizationManager;

    public AgentManager(MachineAgentDataAccess machineAgentDataAccess, AuthorizationManager authorizationManager)
    {
      _machineAgentDataAccess = machineAgentDataAccess;
      _authorizationManager = authorizationManager;
    }

    /// <summary>
    /// DELETE marks the machine agents of the server deleted; MIGRATE moves them to the next-gen server.
    /// </summary>
    public void UpdateServer(string serverId, string eventType, string nextGenId, string publicIp, string tenantId)
    {
      // Matching is exact and case-sensitive, so "delete" does nothing.
      if (eventType == "DELETE")
      {
        _machineAgentDataAccess.DeleteServerAgents(serverId);
      }
      else if (eventType == "MIGRATE")
      {
        // nextGenId, publicIp and tenantId are read only here.
        _machineAgentDataAccess.MoveServerAgents(serverId, nextGenId, publicIp, tenantId);
      }
    }
  }
}
