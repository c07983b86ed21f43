/*
 * Checks Crypt.ApplicaAlgoritmo with password 12345 against two fixed nonce and answer pairs.
 */
using Xunit;

namespace Nit.OpenConnector3.Tests
{
    public class CryptTests
    {
        [Theory]
        [InlineData("603356072", 25280520u)]
        [InlineData("410501656", 119537670u)]
        public void ApplicaAlgoritmo_GivesTheGatewaysAnswer(string nonce, uint expected)
        {
            Assert.Equal(expected, Crypt.ApplicaAlgoritmo(12345, nonce));
        }
    }
}
