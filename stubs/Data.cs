// Stand-in for the host's data layer: its dynamic objects, its SQL helper, its form store and its
// transaction scope. They run on PostgreSQL through Npgsql; the connection string is the site's
// connection string "PLM".
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Transactions;
using Kingdee.BOS;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.PLM.Common.Core.BOSBridge;
using Npgsql;
using NpgsqlTypes;

namespace Kingdee.BOS.Orm.DataEntity
{
    /// <summary>Named values; names are compared without regard to case.</summary>
    public class DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Func<string, string> storedName;

        public DynamicObject() : this(name => name)
        {
        }

        /// <param name="storedName">maps a name the caller uses to the name the value is kept under</param>
        public DynamicObject(Func<string, string> storedName)
        {
            this.storedName = storedName;
        }

        public object this[string name]
        {
            get
            {
                object value;
                return values.TryGetValue(storedName(name), out value) ? value : null;
            }
            set
            {
                values[storedName(name)] = value;
            }
        }

        internal void SetStored(string storedName, object value)
        {
            values[storedName] = value;
        }

        internal IEnumerable<KeyValuePair<string, object>> StoredValues
        {
            get { return values; }
        }
    }
}

namespace Kingdee.BOS.App.Data
{
    /// <summary>Wraps a System.Transactions scope; Npgsql's connections enlist in it.</summary>
    public class KDTransactionScope : IDisposable
    {
        private readonly TransactionScope scope;

        public KDTransactionScope(TransactionScopeOption option)
        {
            scope = new TransactionScope(option);
        }

        public void Complete()
        {
            scope.Complete();
        }

        public void Dispose()
        {
            scope.Dispose();
        }
    }
}

namespace Kingdee.K3.PLM.Common.Core.Utility
{
    public class PLMDBUtils
    {
        public static readonly PLMDBUtils Instance = new PLMDBUtils();

        internal static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["PLM"].ConnectionString);
            connection.Open();
            return connection;
        }

        /// <summary>Runs the query; each row is a DynamicObject keyed by column name.</summary>
        public DynamicObject[] ExecuteDynamicObject(PLMContext ctx, string sql)
        {
            return Query(sql, new NpgsqlParameter[0], () => new DynamicObject());
        }

        public object ExecuteScalar(PLMContext ctx, string sql, params NpgsqlParameter[] parameters)
        {
            using (var connection = Open())
            using (var command = new NpgsqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                var value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        public NpgsqlParameter GetAParameter(string name, KDDbType type, object value)
        {
            return new NpgsqlParameter(name, NpgsqlDbType.Text) { Value = value ?? DBNull.Value };
        }

        internal static DynamicObject[] Query(string sql, IEnumerable<NpgsqlParameter> parameters, Func<DynamicObject> newRow)
        {
            var rows = new List<DynamicObject>();
            using (var connection = Open())
            using (var command = new NpgsqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters.ToArray());
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = newRow();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            row.SetStored(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i));
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows.ToArray();
        }
    }
}

namespace Kingdee.K3.PLM.Common.Core.Manager
{
    using Kingdee.K3.PLM.Common.Core.Utility;

    public enum QueryLimitedType
    {
        NoLimit
    }

    /// <summary>
    /// The host's form store. A form's table is T_ + FormId; a field ID is FID, msterID is FMASTERID,
    /// Name_Id is FName and any other Name is FName.
    /// </summary>
    public abstract class AbstractManager
    {
        public abstract string FormId { get; }

        private string Table
        {
            get { return "T_" + FormId; }
        }

        private static string ColumnOf(string field)
        {
            if (field.Equals("ID", StringComparison.OrdinalIgnoreCase))
            {
                return "FID";
            }
            if (field.Equals("msterID", StringComparison.OrdinalIgnoreCase))
            {
                return "FMASTERID";
            }
            if (field.EndsWith("_Id", StringComparison.OrdinalIgnoreCase))
            {
                field = field.Substring(0, field.Length - 3);
            }
            return ("F" + field).ToUpperInvariant();
        }

        public DynamicObject NewObject(PLMContext ctx)
        {
            return new DynamicObject(ColumnOf);
        }

        public DynamicObject[] Load(PLMContext ctx, object[] ids)
        {
            var idParameter = new NpgsqlParameter("ids", ids.Select(Convert.ToInt64).ToArray());
            return Select("FID = ANY(@ids)", idParameter);
        }

        /// <param name="filter">a where clause, which may end in order by</param>
        public DynamicObject[] Load(PLMContext ctx, string filter)
        {
            return Select(filter);
        }

        public DynamicObject[] Load(PLMContext ctx, string filter, QueryLimitedType limitedType)
        {
            return Select(filter);
        }

        private DynamicObject[] Select(string filter, params NpgsqlParameter[] parameters)
        {
            return PLMDBUtils.Query("SELECT * FROM " + Table + " WHERE " + filter, parameters, () => NewObject(null));
        }

        /// <summary>Inserts the object as a new row with a new FID (FMASTERID the same) and returns it as stored.</summary>
        public DynamicObject Save(PLMContext ctx, DynamicObject obj)
        {
            long id = Convert.ToInt64(PLMDBUtils.Instance.ExecuteScalar(ctx, "SELECT nextval(pg_get_serial_sequence(@t, 'fid'))", new NpgsqlParameter("t", Table.ToLowerInvariant())));
            obj["ID"] = id;
            obj["msterID"] = id;
            var values = obj.StoredValues.ToList();
            var parameters = values.Select((v, i) => new NpgsqlParameter("p" + i, v.Value ?? DBNull.Value)).ToArray();
            string sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2}) RETURNING *", Table,
                string.Join(",", values.Select(v => v.Key)), string.Join(",", parameters.Select(p => "@" + p.ParameterName)));
            return PLMDBUtils.Query(sql, parameters, () => NewObject(ctx)).Single();
        }

        public DynamicObject[] Save(PLMContext ctx, DynamicObject[] objs)
        {
            return objs.Select(obj => Save(ctx, obj)).ToArray();
        }

        /// <summary>Updates the row whose ID the object holds, else inserts it.</summary>
        public DynamicObject UpdateOrSave(PLMContext ctx, DynamicObject obj)
        {
            if (obj["ID"] != null)
            {
                var values = obj.StoredValues.Where(v => !v.Key.Equals("FID", StringComparison.OrdinalIgnoreCase)).ToList();
                var parameters = values.Select((v, i) => new NpgsqlParameter("p" + i, v.Value ?? DBNull.Value)).ToList();
                parameters.Add(new NpgsqlParameter("id", Convert.ToInt64(obj["ID"])));
                string sql = string.Format("UPDATE {0} SET {1} WHERE FID = @id RETURNING *", Table,
                    string.Join(",", values.Select((v, i) => v.Key + " = @p" + i)));
                var updated = PLMDBUtils.Query(sql, parameters, () => NewObject(ctx));
                if (updated.Length > 0)
                {
                    return updated[0];
                }
            }
            return Save(ctx, obj);
        }

        public void Delete(PLMContext ctx, object id)
        {
            PLMDBUtils.Query("DELETE FROM " + Table + " WHERE FID = @id", new[] { new NpgsqlParameter("id", Convert.ToInt64(id)) }, () => null);
        }
    }
}
