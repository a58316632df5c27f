// Stands in for the VSA's sign-in: it signs an admin in the way the VSA does for the module's handlers to see
// (AdminInfo.GetLoggedInAdminInfo, FunctionAccess, SessionValidator): the admin's administrators / adminIdTab /
// adminDefaults rows (made if missing) and a new appSession row with the admin's role (adminGroupId), partition and
// expiry. It prints the session id: the value of the "sessionId" cookie (curl -b sessionId=<value>).
// Usage: mono VsaSignIn.exe <connectionString> <adminName> [--master] [--role <adminGroupId>]
//   --master: a new admin is a master admin (adminType 2), else a standard admin (adminType 1);
//   --role: the session's admin group (role) that dbo.fn_CheckAccess decides on, else 2 for a master admin, 1 for others.
using System;
using System.Data.SqlClient;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: VsaSignIn.exe <connectionString> <adminName> [--master] [--role <adminGroupId>]");
            return 2;
        }
        bool master = Array.IndexOf(args, "--master") >= 0;
        int roleAt = Array.IndexOf(args, "--role");
        using (var connection = new SqlConnection(args[0]))
        {
            connection.Open();
            string adminName = args[1];
            if (Scalar(connection, "SELECT adminId FROM adminIdTab WHERE adminName = @adminName", "@adminName", adminName) == null)
            {
                object newId = Scalar(connection, "SELECT ISNULL(MAX(adminId), 0) + 1 FROM adminIdTab");
                Execute(connection, "INSERT INTO administrators (adminName, adminType, lastAdminScopeStr, partitionStr) VALUES (@adminName, @adminType, '0', '1')",
                    "@adminName", adminName, "@adminType", master ? 2 : 1);
                Execute(connection, "INSERT INTO adminIdTab (adminId, adminName) VALUES (@adminId, @adminName)", "@adminId", newId, "@adminName", adminName);
                Execute(connection, "INSERT INTO adminDefaults (adminName) VALUES (@adminName)", "@adminName", adminName);
            }
            int adminId = Convert.ToInt32(Scalar(connection, "SELECT adminId FROM adminIdTab WHERE adminName = @adminName", "@adminName", adminName));
            bool isMaster = Convert.ToInt32(Scalar(connection, "SELECT adminType FROM administrators WHERE adminName = @adminName", "@adminName", adminName)) == 2;
            int role = roleAt >= 0 ? int.Parse(args[roleAt + 1]) : isMaster ? 2 : 1;

            // the session lasts the site's session period (siteParams.sessionPeriod, else 1800 seconds)
            object period = Scalar(connection, "SELECT ISNULL(sessionPeriod, 1800) FROM siteParams");
            var random = new Random();
            int sessionId;
            do
            {
                sessionId = random.Next(10000000, 100000000);
            } while (Scalar(connection, "SELECT appSessionId FROM appSession WHERE appSessionId = @sessionId", "@sessionId", sessionId) != null);
            Execute(connection, @"INSERT INTO appSession (appSessionId, adminId, adminGroupId, partitionStr, sessionexpiration, adminScopeStr)
                                  VALUES (@sessionId, @adminId, @role, '1', DATEADD(second, @seconds, CURRENT_TIMESTAMP), '0')",
                "@sessionId", sessionId, "@adminId", adminId, "@role", role, "@seconds", period == null ? 1800 : Convert.ToInt32(period));
            Console.WriteLine(sessionId);
        }
        return 0;
    }

    static SqlCommand Command(SqlConnection connection, string sql, object[] parameters)
    {
        var command = new SqlCommand(sql, connection);
        for (int i = 0; i < parameters.Length; i += 2)
        {
            command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
        }
        return command;
    }

    static object Scalar(SqlConnection connection, string sql, params object[] parameters)
    {
        using (SqlCommand command = Command(connection, sql, parameters))
        {
            object value = command.ExecuteScalar();
            return value == DBNull.Value ? null : value;
        }
    }

    static void Execute(SqlConnection connection, string sql, params object[] parameters)
    {
        using (SqlCommand command = Command(connection, sql, parameters))
        {
            command.ExecuteNonQuery();
        }
    }
}
