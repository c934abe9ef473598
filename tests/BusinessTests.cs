/*
 * Checks that the business classes turn a missing row into null, the empty string or an empty
 * list. It uses machine 99 and an attribute name that the fresh test database lacks.
 */
using PRIDALIN.KeeperCare.Business;
using Xunit;

namespace PRIDALIN.KeeperCare.Tests
{
    public class BusinessTests : IClassFixture<KeeperCareDb>
    {
        [Fact]
        public void MissingRowsGiveNullOrEmpty()
        {
            Assert.Null(new AttributeValueBus().GetAttributeValue("Missing"));
            MachineBus machineBus = new MachineBus();
            Assert.Equal(string.Empty, machineBus.GetConfiguration(99));
            Assert.Equal(string.Empty, machineBus.GetReadConfiguration(99));
            Assert.Empty(machineBus.GetInventoryMsgs(99));
        }
    }
}
