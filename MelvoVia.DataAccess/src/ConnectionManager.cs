/*
 * Returns the file path unchanged as the connection string.
 */
namespace MelvoVia.DataAccess
{
  public static class ConnectionManager
  {
    public static string GetConnectionString(string filePath)
    {
      return filePath;
    }
  }
}
