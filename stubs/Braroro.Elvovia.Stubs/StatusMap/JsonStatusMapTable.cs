// Stand-in for the company's status feed: one table of the working file, keyed by a device guid.
using System;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataLayer.Mistic;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public class JsonStatusMapTable<T> : IStatusMapTable<T>
    {
        private readonly MisticDatabase database;
        private readonly string table;
        private readonly string key;

        public JsonStatusMapTable(MisticDatabase database, string table, string key)
        {
            this.database = database;
            this.table = table;
            this.key = key;
        }

        public T Get(string guid)
        {
            var row = this.database.Read()[this.table].FirstOrDefault(r => string.Equals((string)r[this.key], guid, StringComparison.OrdinalIgnoreCase));
            return row == null ? default : row.ToObject<T>();
        }
    }
}
