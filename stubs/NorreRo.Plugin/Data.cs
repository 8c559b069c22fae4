/*
 * Stand-in for the NorreRo CMS's plug-in data store (the CMS is not available): tables declared by the
 * plug-in, kept in memory per host. Declared defaults fill missing columns, ids count up, updates
 * are partial, unique indexes throw "UNIQUE constraint failed", and a transaction serialises writers
 * and rolls back to a snapshot when its work throws. Values compare across long, int and string;
 * texts compare ordinally, so ISO dates order as days.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorreRo.Plugin.Data
{
    public enum DataOp { In, Ge, Gte = Ge, GreaterOrEqual = Ge, Lt, Le }

    /// <summary>An immutable query: filters (ANDed), orderings (then-by) and a page.</summary>
    public sealed record DataQuery
    {
        internal (string Column, DataOp? Op, object? Value)[] Filters { get; private init; } = [];
        internal (string Column, bool Ascending)[] Orders { get; private init; } = [];
        internal (int Page, int Size)? Paging { get; private init; }

        public static DataQuery Everything { get; } = new();
        public DataQuery Eq(string column, object? value) => this with { Filters = [.. Filters, (column, null, value)] };
        public DataQuery Where(string column, DataOp op, object? value) => this with { Filters = [.. Filters, (column, op, value)] };
        public DataQuery OrderBy(string column, bool ascending = true) => this with { Orders = [.. Orders, (column, ascending)] };
        public DataQuery Page(int page, int size) => this with { Paging = (page, size) };
    }

    /// <summary>A row as read: a copy, so later writes do not change it.</summary>
    public sealed class DataRow(long id, IReadOnlyDictionary<string, object?> values)
    {
        public long Id { get; } = id;
        internal object? Get(string column) => column == "id" ? Id : values.GetValueOrDefault(column);

        public string Text(string column) => TextOf(Get(column));

        internal static string TextOf(object? value) => value switch
        {
            null => "",
            string s => s,
            bool b => b ? "1" : "0",
            DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            var o => o.ToString() ?? "",
        };

        public long Int(string column) => DataStore.Number(Get(column)) ?? 0;
        public bool Bool(string column) => Get(column) switch { bool b => b, string s => s is "1" or "true", var o => DataStore.Number(o) is { } n && n != 0 };

        public DateTime? Timestamp(string column) => Get(column) switch
        {
            DateTime d => d,
            string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) => d,
            _ => null,
        };

        public JsonNode? Json(string column)
        {
            var text = Text(column);
            try { return text.Length == 0 ? null : JsonNode.Parse(text); }
            catch (JsonException) { return null; }
        }
    }

    public interface IDataTable
    {
        Task<DataRow?> GetAsync(long id, CancellationToken ct = default);
        Task<DataRow?> FindAsync(DataQuery q, CancellationToken ct = default);
        Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery q, CancellationToken ct = default);
        Task<long> InsertAsync(IDictionary<string, object?> values, CancellationToken ct = default);
        Task UpdateAsync(long id, IDictionary<string, object?> values, CancellationToken ct = default);
        Task DeleteAsync(long id, CancellationToken ct = default);
        Task UpdateWhereAsync(DataQuery q, IDictionary<string, object?> values, CancellationToken ct = default);
        Task DeleteWhereAsync(DataQuery q, CancellationToken ct = default);
        Task<long> NextNumberAsync(string key, string keyColumn, string valueColumn, CancellationToken ct = default);
    }

    public interface IPluginData
    {
        IDataTable Table(string name);
        Task InTransactionAsync(Func<IPluginData, Task> work, CancellationToken ct = default);
        Task<T> InTransactionAsync<T>(Func<IPluginData, Task<T>> work, CancellationToken ct = default);
    }

    public interface IDataBuilder
    {
        void Table(string name, Func<TableBuilder, TableBuilder> define);
    }

    /// <summary>Declares one table's columns (type and default) and indexes.</summary>
    public sealed class TableBuilder
    {
        internal Dictionary<string, (char Type, string? Default)> Columns { get; } = new();
        internal List<string[]> Unique { get; } = [];

        private TableBuilder Col(string name, char type, string? @default) { Columns[name] = (type, @default); return this; }
        public TableBuilder Text(string name, bool required = false) => Col(name, 's', null);
        public TableBuilder Int(string name, bool required = false, string? @default = null) => Col(name, 'i', @default);
        public TableBuilder Bool(string name, string? @default = null) => Col(name, 'b', @default);
        public TableBuilder Timestamp(string name) => Col(name, 't', null);
        public TableBuilder Json(string name) => Col(name, 's', null);
        public TableBuilder Index(params string[] columns) => this;
        public TableBuilder UniqueIndex(params string[] columns) { Unique.Add(columns); return this; }
    }

    /// <summary>The in-memory store of one host: every table, one writer at a time.</summary>
    public sealed class DataStore : IPluginData, IDataBuilder
    {
        private sealed class Tab(TableBuilder schema)
        {
            public TableBuilder Schema { get; } = schema;
            public SortedDictionary<long, Dictionary<string, object?>> Rows { get; set; } = new();
            public long Next { get; set; } = 1;
        }

        private readonly Dictionary<string, Tab> tables = new();
        private readonly SemaphoreSlim gate = new(1, 1);
        private readonly AsyncLocal<bool> inTx = new();

        void IDataBuilder.Table(string name, Func<TableBuilder, TableBuilder> define) => tables[name] = new Tab(define(new TableBuilder()));

        public IDataTable Table(string name) => new TableView(this, name);

        public async Task InTransactionAsync(Func<IPluginData, Task> work, CancellationToken ct = default)
            => await InTransactionAsync<bool>(async tx => { await work(tx); return true; }, ct);

        public async Task<T> InTransactionAsync<T>(Func<IPluginData, Task<T>> work, CancellationToken ct = default)
        {
            if (inTx.Value) return await work(this);
            await gate.WaitAsync(ct);
            var snapshot = tables.ToDictionary(t => t.Key, t => (t.Value.Next, Rows: t.Value.Rows.ToDictionary(r => r.Key, r => new Dictionary<string, object?>(r.Value))));
            try
            {
                inTx.Value = true;
                return await work(this);
            }
            catch
            {
                foreach (var (name, saved) in snapshot)
                {
                    tables[name].Next = saved.Next;
                    tables[name].Rows = new SortedDictionary<long, Dictionary<string, object?>>(saved.Rows);
                }
                throw;
            }
            finally
            {
                inTx.Value = false;
                gate.Release();
            }
        }

        /// <summary>A write outside a transaction waits for the one running.</summary>
        private async Task<T> WriteAsync<T>(Func<T> write, CancellationToken ct)
        {
            if (inTx.Value) return write();
            await gate.WaitAsync(ct);
            try { return write(); }
            finally { gate.Release(); }
        }

        private Tab Of(string name) => tables.TryGetValue(name, out var t) ? t : tables[name] = new Tab(new TableBuilder());

        internal static long? Number(object? o) => o switch
        {
            long l => l,
            int i => i,
            bool b => b ? 1 : 0,
            string s when long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) => v,
            _ => null,
        };

        private static object? Convert(char type, object? v) => v is null ? null : type switch
        {
            'i' => Number(v) ?? (v is string s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (long)d : null),
            'b' => v is string s ? s is "1" or "true" or "on" : Number(v) is { } n && n != 0,
            't' => v is DateTime d ? d : DateTime.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var p) ? p : null,
            's' => v as string ?? System.Convert.ToString(v, CultureInfo.InvariantCulture),
            _ => v,
        };

        /// <summary>Orders two values: null first, numbers by value, everything else ordinally as text.</summary>
        internal static int Compare(object? a, object? b)
        {
            if (a is null || b is null) return (a is null ? 0 : 1) - (b is null ? 0 : 1);
            if (a is DateTime x && b is DateTime y) return x.CompareTo(y);
            if (!(a is string && b is string) && Number(a) is { } m && Number(b) is { } n) return m.CompareTo(n);
            return string.CompareOrdinal(DataRow.TextOf(a), DataRow.TextOf(b));
        }

        private static bool Matches(long id, Dictionary<string, object?> row, DataQuery q) => q.Filters.All(f =>
        {
            var v = f.Column == "id" ? id : row.GetValueOrDefault(f.Column);
            return f.Op switch
            {
                null => Compare(v, f.Value) == 0,
                DataOp.In => f.Value is System.Collections.IEnumerable list && list.Cast<object?>().Any(x => Compare(v, x) == 0),
                DataOp.Ge => v is not null && Compare(v, f.Value) >= 0,
                DataOp.Lt => v is not null && Compare(v, f.Value) < 0,
                _ => v is not null && Compare(v, f.Value) <= 0,
            };
        });

        private List<DataRow> Select(string table, DataQuery q)
        {
            lock (tables)
            {
                IEnumerable<DataRow> rows = Of(table).Rows.Where(r => Matches(r.Key, r.Value, q))
                    .Select(r => new DataRow(r.Key, new Dictionary<string, object?>(r.Value))).ToList();
                foreach (var (col, asc) in q.Orders.Reverse())
                    rows = asc ? rows.OrderBy(r => r.Get(col), Comparer<object?>.Create(Compare))
                               : rows.OrderByDescending(r => r.Get(col), Comparer<object?>.Create(Compare));
                if (q.Paging is { } p) rows = rows.Skip(p.Page * p.Size).Take(p.Size);
                return rows.ToList();
            }
        }

        private void CheckUnique(string table, Tab t, long id, Dictionary<string, object?> row)
        {
            foreach (var cols in t.Schema.Unique)
                if (cols.All(c => row.GetValueOrDefault(c) is not null)
                    && t.Rows.Any(o => o.Key != id && cols.All(c => Compare(o.Value.GetValueOrDefault(c), row[c]) == 0)))
                    throw new InvalidOperationException($"UNIQUE constraint failed: {table}.{string.Join(", ", cols)}");
        }

        private long Insert(string table, IDictionary<string, object?> values)
        {
            lock (tables)
            {
                var t = Of(table);
                var row = t.Schema.Columns.ToDictionary(c => c.Key, c => Convert(c.Value.Type, c.Value.Default));
                foreach (var (k, v) in values) row[k] = Convert(t.Schema.Columns.GetValueOrDefault(k).Type, v);
                CheckUnique(table, t, 0, row);
                t.Rows[t.Next] = row;
                return t.Next++;
            }
        }

        private int Update(string table, DataQuery q, IDictionary<string, object?> values)
        {
            lock (tables)
            {
                var t = Of(table);
                var hits = t.Rows.Where(r => Matches(r.Key, r.Value, q)).ToList();
                foreach (var (id, old) in hits)
                {
                    var row = new Dictionary<string, object?>(old);
                    foreach (var (k, v) in values) row[k] = Convert(t.Schema.Columns.GetValueOrDefault(k).Type, v);
                    CheckUnique(table, t, id, row);
                    t.Rows[id] = row;
                }
                return hits.Count;
            }
        }

        private int Delete(string table, DataQuery q)
        {
            lock (tables)
            {
                var t = Of(table);
                var hits = t.Rows.Where(r => Matches(r.Key, r.Value, q)).Select(r => r.Key).ToList();
                foreach (var id in hits) t.Rows.Remove(id);
                return hits.Count;
            }
        }

        private sealed class TableView(DataStore s, string name) : IDataTable
        {
            public Task<DataRow?> GetAsync(long id, CancellationToken ct = default) => FindAsync(DataQuery.Everything.Eq("id", id), ct);
            public Task<DataRow?> FindAsync(DataQuery q, CancellationToken ct = default) => Task.FromResult(s.Select(name, q).FirstOrDefault());
            public Task<IReadOnlyList<DataRow>> QueryAsync(DataQuery q, CancellationToken ct = default) => Task.FromResult<IReadOnlyList<DataRow>>(s.Select(name, q));
            public Task<long> InsertAsync(IDictionary<string, object?> values, CancellationToken ct = default) => s.WriteAsync(() => s.Insert(name, values), ct);
            public Task UpdateAsync(long id, IDictionary<string, object?> values, CancellationToken ct = default) => UpdateWhereAsync(DataQuery.Everything.Eq("id", id), values, ct);
            public Task DeleteAsync(long id, CancellationToken ct = default) => DeleteWhereAsync(DataQuery.Everything.Eq("id", id), ct);
            public Task UpdateWhereAsync(DataQuery q, IDictionary<string, object?> values, CancellationToken ct = default) => s.WriteAsync(() => s.Update(name, q, values), ct);
            public Task DeleteWhereAsync(DataQuery q, CancellationToken ct = default) => s.WriteAsync(() => s.Delete(name, q), ct);

            public Task<long> NextNumberAsync(string key, string keyColumn, string valueColumn, CancellationToken ct = default) => s.WriteAsync(() =>
            {
                lock (s.tables)
                {
                    var hit = s.Select(name, DataQuery.Everything.Eq(keyColumn, key)).FirstOrDefault();
                    if (hit is null) s.Insert(name, new Dictionary<string, object?> { [keyColumn] = key, [valueColumn] = 1L });
                    else s.Update(name, DataQuery.Everything.Eq("id", hit.Id), new Dictionary<string, object?> { [valueColumn] = hit.Int(valueColumn) + 1 });
                    return hit is null ? 1 : hit.Int(valueColumn) + 1;
                }
            }, ct);
        }
    }
}
