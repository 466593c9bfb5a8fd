using System.Linq;
using System.Threading.Tasks;
using ObriNor.Model;
using ObriNor.Model.Services;
using ObriNor.ViewModel;
using Xunit;

namespace ObriNor.Tests
{
    [Collection("Server")]
    public class PlayerServiceTests
    {
        private readonly ServerFixture _server;

        public PlayerServiceTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task UsersPlayersLoadSortedByName()
        {
            // LogIn sets ApplicationStateManager's UserID, which is read on the next line.
            _server.LogIn();

            var players = await new PlayerService().GetPlayers(ApplicationStateManager.Instance.UserID);

            Assert.Equal(new[] { "Alex Moore", "Jo Park", "Sam Reid" }, players.Select(p => p.Name));
            Assert.Equal(702, players[0].PlayerID);
            // A PlayerViewModel built from null reports PlayerID -1 rather than throwing.
            Assert.Equal(-1, new PlayerViewModel(null).PlayerID);
        }
    }
}
