namespace PRIDALIN.KeeperCare.Business
{
    public class AttributeValueBus : BusBase
    {
        /// <summary>
        /// The value of the named attribute; null when there is none.
        /// </summary>
        public string GetAttributeValue(string name)
        {
            return GetValue(@"SELECT Value FROM AttributeValue WHERE Name = @name", "@name", name) as string;
        }
    }
}
