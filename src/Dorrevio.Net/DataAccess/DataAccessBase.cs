/*
 * Runs one SQL statement per call on a new MySQL connection built from the CbuDbConnection
 * setting, and disposes it when the call returns.
 */
using MySqlConnector;

using Dorrevio.Net.Settings;

namespace Dorrevio.Net.DataAccess
{
  /// <summary>
  /// Parameterised SQL on the CBU database named by the CbuDbConnection setting.
  /// </summary>
  public abstract class DataAccessBase
  {
    /// <summary>
    /// Returns the first column of the first row when scalar is true, otherwise the count of
    /// affected rows as a boxed int.
    /// </summary>
    protected object Execute(bool scalar, string sql, params (string Name, object Value)[] parameters)
    {
      using (MySqlConnection connection = new MySqlConnection(AppSetting.Settings["CbuDbConnection"]))
      using (MySqlCommand command = new MySqlCommand(sql, connection))
      {
        connection.Open();
        foreach (var (name, value) in parameters)
        {
          command.Parameters.AddWithValue(name, value);
        }
        return scalar ? command.ExecuteScalar() : command.ExecuteNonQuery();
      }
    }
  }
}
