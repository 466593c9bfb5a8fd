/*
 * Checks home-server lookup by email and the stored login token, using the server fixture's known
 * account.
 */
using System;
using System.Threading.Tasks;
using ObriNor.Model;
using ObriNor.Model.Services;
using Xunit;

namespace ObriNor.Tests
{
    [Collection("Server")]
    public class UserServicesTests
    {
        private readonly ServerFixture _server;

        public UserServicesTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public async Task HomeServerIsFoundForAKnownEmailOnly()
        {
            var service = new UserServices();
            ServerAddress found = null;
            Exception error = null;

            await service.GetHostAddress(ServerFixture.Email, (address, exp) => { found = address; error = exp; });
            Assert.Null(error);
            Assert.Equal(ServiceLocations.BaseURL, found.GetURL());

            await service.GetHostAddress("nobody@club.example", (address, exp) => { found = address; error = exp; });
            Assert.Null(found);
            Assert.Null(error);
        }

        [Fact]
        public void RememberedTokenIsWrittenReadAndCleared()
        {
            var service = new UserServices();

            Assert.True(service.StoreToken("abc123", "http://127.0.0.1:5077/api"));
            // The token and server URL are read back as one string joined by a newline. ClearToken
            // makes the next read return null.
            Assert.Equal("abc123\nhttp://127.0.0.1:5077/api", service.RetrieveToken());

            UserServices.ClearToken();
            Assert.Null(service.RetrieveToken());
            // A null token throws ArgumentNullException and an empty one throws ArgumentException.
            Assert.Throws<ArgumentNullException>(() => service.StoreToken(null, "x"));
            Assert.Throws<ArgumentException>(() => service.StoreToken("", "x"));
        }
    }
}
