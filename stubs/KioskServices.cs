/*
 * Stand-ins for what the kiosk program hands the dispenser managers, kept in memory: the current
 * service's parameters, the stock of the dispenser's cells (each cell holds a product, and the
 * stock is counted per product), and the client service with its current item.
 */
using System.Collections.Generic;
using Interfaces;
using Interfaces.ClientService;
using Interfaces.ClientService.Models;
using Interfaces.DB;

namespace Stubs
{
    public class ServiceParameters : IServiceParametersProvider
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public object this[string name]
        {
            set { _values[name] = value; }
        }

        public T GetValue<T>(string name)
        {
            return _values.TryGetValue(name, out var value) ? (T)value : default(T);
        }
    }

    public class CellStock : IDBDispenserManager
    {
        private readonly Dictionary<int, int> _productOfCell = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _stockOfProduct = new Dictionary<int, int>();

        public void Stock(int cell, int productId, int count)
        {
            _productOfCell[cell] = productId;
            _stockOfProduct[productId] = count;
        }

        public CellProduct GetCellProduct(int cell)
        {
            return _productOfCell.TryGetValue(cell, out var id) ? new CellProduct(id, _stockOfProduct[id]) : null;
        }

        public void DecreaseProductValue(int id)
        {
            _stockOfProduct[id]--;
        }
    }

    public class ClientServiceManager : IClientServiceManager
    {
        public ServiceItem CurrentItem { get; } = new ServiceItem();
    }
}
