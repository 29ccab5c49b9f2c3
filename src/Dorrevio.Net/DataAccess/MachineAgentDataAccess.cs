/*
 * Rewrites machine_agents rows by server_id: one method flags them deleted, the other points them
 * to a new server id, public IP and tenant.
 */
namespace Dorrevio.Net.DataAccess
{
  public class MachineAgentDataAccess : DataAccessBase
  {
    public void DeleteServerAgents(string serverId)
    {
      // Rows are flagged, not removed.
      Execute(false, "UPDATE machine_agents SET deleted = 1 WHERE server_id = @serverId", ("@serverId", serverId));
    }

    public void MoveServerAgents(string serverId, string nextGenId, string publicIp, string tenantId)
    {
      Execute(false, "UPDATE machine_agents SET server_id = @nextGenId, public_ip = @publicIp, tenant_id = @tenantId WHERE server_id = @serverId",
        ("@serverId", serverId), ("@nextGenId", nextGenId), ("@publicIp", publicIp), ("@tenantId", tenantId));
    }
  }
}
