using System.Collections.Generic;
using dradaria.agent.framework.rpc;

namespace dradaria.agent.framework.Communication.DataStructures
{
    /// <summary>
    /// A named T_Config one level deep: an ordered list of key/value pairs.
    /// </summary>
    public class OneDeepComplexTConfig
    {
        private readonly string name;
        private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

        public OneDeepComplexTConfig(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Adds the pair; the value is kept as its string, a null value as an empty string.
        /// </summary>
        public void AddComplexValue(string key, object value)
        {
            values.Add(new KeyValuePair<string, string>(key, value == null ? string.Empty : value.ToString()));
        }

        public List<KeyValuePair<string, string>> GetValues()
        {
            return values;
        }

        /// <summary>
        /// One T_Config named as this object, holding one complex value a pair.
        /// </summary>
        public T_Config[] ToArray()
        {
            T_Config config = new T_Config();
            config.key1 = name;
            config.complexValues = new T_Config[values.Count];
            for (int i = 0; i < values.Count; i++)
            {
                config.complexValues[i] = new T_Config();
                config.complexValues[i].key1 = values[i].Key;
                config.complexValues[i].values = new string[] { values[i].Value };
            }
            return new T_Config[] { config };
        }
    }
}
