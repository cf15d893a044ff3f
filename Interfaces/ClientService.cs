/*
 * The client service as the kiosk program runs it: its current item keeps the variables of the
 * screen the client is on, by name, each with its type.
 */
using System.Collections.Generic;
using Interfaces.ClientService.Models;
using Garvifen.BusinessObjects.Enums;

namespace Interfaces.ClientService
{
    public interface IClientServiceManager
    {
        ServiceItem CurrentItem { get; }
    }
}

namespace Interfaces.ClientService.Models
{
    public class ServiceItem
    {
        private readonly Dictionary<string, KeyValuePair<VariableType, object>> _variables =
            new Dictionary<string, KeyValuePair<VariableType, object>>();

        /// <summary>
        /// The variable's value, or null when the item has no such variable.
        /// </summary>
        public object this[string name] => _variables.TryGetValue(name, out var variable) ? variable.Value : null;

        public object this[string name, VariableType type]
        {
            set { _variables[name] = new KeyValuePair<VariableType, object>(type, value); }
        }

        public bool HasVariable(string name)
        {
            return _variables.ContainsKey(name);
        }

        public bool HasNotNullVariable(string name)
        {
            return this[name] != null;
        }
    }
}

namespace Garvifen.BusinessObjects.Enums
{
    public enum VariableType
    {
        String
    }
}
