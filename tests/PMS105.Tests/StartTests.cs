using System.IO;
using PMS105Agent;
using PMS105CL;
using PMS105CL.Provider;
using PMS105CL.Provider.Nodes;
using Xunit;

namespace PMS105.Tests
{
    [Collection("agent")]
    public class StartTests
    {
        [Fact]
        public void StartMigratesANewDatabaseWhereTheSeededAdministratorLogsIn()
        {
            Assert.Equal("PMS105Agent", Program.Agent.ServiceName);
            Assert.True(File.Exists(Path.Combine(Common.agentDBFolderPath, "pms105.db")));
            var users = new SQLiteUserProvider();
            Assert.True(users.Login("admin", "admin", out UserNode admin));
            Assert.False(new SQLiteUserProvider().Login("admin", "wrong", out _));
        }

        [Fact]
        public void LoginOverWebSocketHandsOutATokenAndAWrongPasswordNone()
        {
            using (var client = new PmsClient())
            {
                Assert.StartsWith("authtoken:", client.Login("admin", "admin").authtoken);
                Assert.Equal("", client.Login("admin", "nope").authtoken);
            }
        }
    }
}
