/*
 * Exposes one public static string that callers read and overwrite directly.
 */
namespace SolvoVex.Bridge;

public static class ConnectionStorage
{
    public static string LastConnection = "";
}
