namespace dradaria.agent.framework.rpc
{
    /// <summary>
    /// A config item as the server's RPC carries it: a key with values, or with nested items.
    /// </summary>
    public class T_Config
    {
        public string key1;
        public string[] values;
        public T_Config[] complexValues;
    }
}
