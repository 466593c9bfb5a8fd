using Xunit;

namespace ObriNor.Tests
{
    /// <summary>
    /// The tests that talk to the server stand-in or change ApplicationStateManager run one at a
    /// time, in this collection.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
