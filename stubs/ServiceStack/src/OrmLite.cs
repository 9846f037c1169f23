// Stand-in for ServiceStack.OrmLite v3 with its Sqlite dialect: the connection factory and the
// IDbConnection extensions the IVR services call, over System.Data.SQLite. Tables are named after
// the class, columns after the properties; complex properties are stored as JSON text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace ServiceStack.OrmLite
{
    public interface IDbConnectionFactory
    {
        IDbConnection OpenDbConnection();
        IDbConnection CreateDbConnection();
    }

    public interface IOrmLiteDialectProvider
    {
        IDbConnection CreateConnection(string connectionString);
    }

    public class SqliteOrmLiteDialectProvider : IOrmLiteDialectProvider
    {
        public IDbConnection CreateConnection(string connectionString)
        {
            return new SQLiteConnection(connectionString);
        }
    }

    public static class SqliteDialect
    {
        public static IOrmLiteDialectProvider Provider = new SqliteOrmLiteDialectProvider();
    }

    public class OrmLiteConnectionFactory : IDbConnectionFactory
    {
        public string ConnectionString { get; private set; }
        public IOrmLiteDialectProvider DialectProvider { get; private set; }

        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider)
        {
            ConnectionString = connectionString;
            DialectProvider = dialectProvider;
        }

        public IDbConnection CreateDbConnection()
        {
            return DialectProvider.CreateConnection(ConnectionString);
        }

        public IDbConnection OpenDbConnection()
        {
            var conn = CreateDbConnection();
            conn.Open();
            return conn;
        }
    }

    /// <summary>Collects the Where predicate of a Delete(ev => ev.Where(...)) call.</summary>
    public class SqlExpressionVisitor<T>
    {
        internal Func<T, bool> Predicate = x => true;

        public SqlExpressionVisitor<T> Where(Expression<Func<T, bool>> predicate)
        {
            Predicate = predicate.Compile();
            return this;
        }
    }

    internal class FieldDef
    {
        public PropertyInfo Property;
        public string Name { get { return Property.Name; } }
        public bool IsPrimaryKey;
        public bool AutoIncrement;
        public bool IsComplex;
        public bool Unique;
        public bool Indexed;
        public bool Required;
    }

    internal class ModelDef
    {
        static readonly Dictionary<Type, ModelDef> Cache = new Dictionary<Type, ModelDef>();
        public string Table;
        public List<FieldDef> Fields = new List<FieldDef>();
        public FieldDef PrimaryKey;

        public static ModelDef Get(Type type)
        {
            lock (Cache)
            {
                ModelDef def;
                if (Cache.TryGetValue(type, out def)) return def;
                def = new ModelDef { Table = type.Name };
                // Every readable public property becomes a column. Attributes such as [Ignore] and
                // [Alias] have no effect here, although OrmLite uses them to drop or rename a
                // column.
                foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
                {
                    var attrs = p.GetCustomAttributes(true).Select(a => a.GetType().Name).ToList();
                    var index = p.GetCustomAttributes(true).FirstOrDefault(a => a.GetType().Name == "IndexAttribute");
                    var f = new FieldDef
                    {
                        Property = p,
                        AutoIncrement = attrs.Contains("AutoIncrementAttribute"),
                        IsComplex = OrmLiteConverter.IsComplex(p.PropertyType),
                        Indexed = index != null,
                        Unique = index != null && true.Equals(index.GetType().GetProperty("Unique")?.GetValue(index)),
                        Required = attrs.Contains("RequiredAttribute"),
                    };
                    def.Fields.Add(f);
                }
                // The key is the property named Id, or else the first property. A [PrimaryKey]
                // attribute is not read here, though OrmLite uses it to choose the key.
                def.PrimaryKey = def.Fields.FirstOrDefault(f => f.Name == "Id") ?? def.Fields.First();
                def.PrimaryKey.IsPrimaryKey = true;
                Cache[type] = def;
                return def;
            }
        }
    }

    internal static class OrmLiteConverter
    {
        public static bool IsComplex(Type t)
        {
            t = Nullable.GetUnderlyingType(t) ?? t;
            return !(t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime)
                || t == typeof(Guid) || t == typeof(TimeSpan) || t == typeof(byte[]) || t == typeof(DateTimeOffset));
        }

        public static string ColumnType(FieldDef f)
        {
            var t = Nullable.GetUnderlyingType(f.Property.PropertyType) ?? f.Property.PropertyType;
            if (f.IsPrimaryKey && f.AutoIncrement) return "INTEGER PRIMARY KEY AUTOINCREMENT";
            string type;
            if (f.IsComplex || t.IsEnum || t == typeof(string) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(DateTimeOffset)) type = "VARCHAR(8000)";
            else if (t == typeof(long) || t == typeof(ulong)) type = "BIGINT";
            else if (t == typeof(double) || t == typeof(float)) type = "FLOAT";
            else if (t == typeof(decimal)) type = "DECIMAL";
            else if (t == typeof(Guid)) type = "CHAR(36)";
            else if (t == typeof(byte[])) type = "BLOB";
            else type = "INTEGER";
            if (f.IsPrimaryKey) return type + " PRIMARY KEY";
            bool nullable = !f.Property.PropertyType.IsValueType || Nullable.GetUnderlyingType(f.Property.PropertyType) != null;
            return type + (nullable && !f.Required ? " NULL" : " NOT NULL");
        }

        public static object ToDb(object value, Type type)
        {
            if (value == null) return DBNull.Value;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsEnum) return value.ToString();
            if (t == typeof(TimeSpan)) return value.ToString();
            // Complex values are stored as JSON text, whereas OrmLite v3 writes them as JSV by
            // default.
            if (IsComplex(t)) return JsonConvert.SerializeObject(value);
            return value;
        }

        public static object FromDb(object value, Type type)
        {
            if (value == null || value is DBNull) return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsInstanceOfType(value)) return value;
            if (t.IsEnum) return value is string s ? Enum.Parse(t, s, true) : Enum.ToObject(t, Convert.ToInt64(value));
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(value.ToString(), CultureInfo.InvariantCulture);
            if (t == typeof(Guid)) return Guid.Parse(value.ToString());
            if (t == typeof(DateTime)) return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (IsComplex(t)) return JsonConvert.DeserializeObject(value.ToString(), t);
            if (t == typeof(bool) && value is string b) return b == "1" || b.Equals("true", StringComparison.OrdinalIgnoreCase);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }

    public static class OrmLiteExtensions
    {
        static string Quote(string name) { return "\"" + name + "\""; }

        static IDbCommand Command(IDbConnection db, string sql, IList<object> args)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; args != null && i < args.Count; i++)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = args[i] == null || args[i] is DBNull ? DBNull.Value : OrmLiteConverter.ToDb(args[i], args[i].GetType());
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>Turns the {0}, {1}... placeholders of a given SQL fragment into parameters @p0, @p1...</summary>
        static string Parameterize(string sql)
        {
            // OrmLite formats filterParams into the SQL as quoted literals, but here they become
            // parameters. A placeholder already written inside quotes, such as '{0}', therefore
            // stays literal text and is never matched against the value.
            return Regex.Replace(sql, @"\{(\d+)\}", m => "@p" + m.Groups[1].Value);
        }

        static string SelectSql(ModelDef def, string filter)
        {
            var sql = "SELECT " + string.Join(", ", def.Fields.Select(f => Quote(f.Name))) + " FROM " + Quote(def.Table);
            if (string.IsNullOrWhiteSpace(filter)) return sql;
            var trimmed = filter.TrimStart();
            if (trimmed.StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)) return filter;
            if (trimmed.StartsWith("WHERE ", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("ORDER ", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("LIMIT ", StringComparison.OrdinalIgnoreCase))
                return sql + " " + filter;
            return sql + " WHERE " + filter;
        }

        static List<T> Read<T>(IDbCommand cmd)
        {
            var list = new List<T>();
            var type = typeof(T);
            using (cmd)
            using (var reader = cmd.ExecuteReader())
            {
                var props = new PropertyInfo[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                    props[i] = type.GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                while (reader.Read())
                {
                    var obj = Activator.CreateInstance<T>();
                    for (int i = 0; i < reader.FieldCount; i++)
                        if (props[i] != null && props[i].CanWrite)
                            props[i].SetValue(obj, OrmLiteConverter.FromDb(reader.GetValue(i), props[i].PropertyType));
                    list.Add(obj);
                }
            }
            return list;
        }

        static int Execute(IDbConnection db, string sql, IList<object> args)
        {
            using (var cmd = Command(db, sql, args))
                return cmd.ExecuteNonQuery();
        }

        public static void CreateTableIfNotExists<T>(this IDbConnection db)
        {
            var def = ModelDef.Get(typeof(T));
            if (db.TableExists(def.Table)) return;
            var cols = def.Fields.Select(f => Quote(f.Name) + " " + OrmLiteConverter.ColumnType(f));
            db.ExecuteSql("CREATE TABLE " + Quote(def.Table) + " (" + string.Join(", ", cols) + ")");
            foreach (var f in def.Fields.Where(f => f.Indexed && !f.IsPrimaryKey))
            {
                var name = ((f.Unique ? "u" : "") + "idx_" + def.Table + "_" + f.Name).ToLowerInvariant();
                db.ExecuteSql("CREATE " + (f.Unique ? "UNIQUE " : "") + "INDEX " + name + " ON " + Quote(def.Table) + " (" + Quote(f.Name) + " ASC)");
            }
        }

        public static bool TableExists(this IDbConnection db, string tableName)
        {
            using (var cmd = Command(db, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=@p0", new object[] { tableName }))
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }

        public static int ExecuteSql(this IDbConnection db, string sql)
        {
            return Execute(db, sql, null);
        }

        public static List<T> Select<T>(this IDbConnection db)
        {
            return Read<T>(Command(db, SelectSql(ModelDef.Get(typeof(T)), null), null));
        }

        public static List<T> Select<T>(this IDbConnection db, string sqlFilter, params object[] filterParams)
        {
            return Read<T>(Command(db, SelectSql(ModelDef.Get(typeof(T)), Parameterize(sqlFilter)), filterParams));
        }

        public static List<T> Select<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            // The whole table is read and filtered in memory with the compiled predicate, whereas
            // OrmLite turns the expression into a SQL WHERE clause.
            return db.Select<T>().Where(predicate.Compile()).ToList();
        }

        public static List<T> SelectParam<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            return db.Select(predicate);
        }

        public static T FirstOrDefault<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            // Every row is read before the predicate runs in memory, as in Select.
            return db.Select<T>().FirstOrDefault(predicate.Compile());
        }

        /// <summary>The first column of each row of the given SQL.</summary>
        public static List<T> List<T>(this IDbConnection db, string sql, params object[] sqlParams)
        {
            var list = new List<T>();
            using (var cmd = Command(db, Parameterize(sql), sqlParams))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                    list.Add((T)OrmLiteConverter.FromDb(reader.GetValue(0), typeof(T)));
            return list;
        }

        public static T GetByIdOrDefault<T>(this IDbConnection db, object idValue)
        {
            var def = ModelDef.Get(typeof(T));
            return Read<T>(Command(db, SelectSql(def, Quote(def.PrimaryKey.Name) + " = @p0"), new[] { idValue })).FirstOrDefault();
        }

        public static T IdOrDefault<T>(this IDbConnection db, object idValue)
        {
            return db.GetByIdOrDefault<T>(idValue);
        }

        public static List<T> GetByIds<T>(this IDbConnection db, IEnumerable idValues)
        {
            var ids = idValues.Cast<object>().ToList();
            if (ids.Count == 0) return new List<T>();
            var def = ModelDef.Get(typeof(T));
            var inList = string.Join(",", ids.Select((x, i) => "@p" + i));
            return Read<T>(Command(db, SelectSql(def, Quote(def.PrimaryKey.Name) + " IN (" + inList + ")"), ids));
        }

        public static void Insert<T>(this IDbConnection db, params T[] objs)
        {
            var def = ModelDef.Get(typeof(T));
            var fields = def.Fields.Where(f => !f.AutoIncrement).ToList();
            var sql = "INSERT INTO " + Quote(def.Table) + " (" + string.Join(", ", fields.Select(f => Quote(f.Name))) + ") VALUES ("
                + string.Join(", ", fields.Select((f, i) => "@p" + i)) + ")";
            foreach (var obj in objs)
                Execute(db, sql, fields.Select(f => Value(f, obj)).ToList());
        }

        public static void InsertAll<T>(this IDbConnection db, IEnumerable<T> objs)
        {
            db.Insert(objs.ToArray());
        }

        public static long GetLastInsertId(this IDbConnection db)
        {
            using (var cmd = Command(db, "SELECT last_insert_rowid()", null))
                return Convert.ToInt64(cmd.ExecuteScalar());
        }

        static object Value(FieldDef f, object obj)
        {
            return OrmLiteConverter.ToDb(f.Property.GetValue(obj), f.Property.PropertyType);
        }

        static int UpdateFields<T>(IDbConnection db, ModelDef def, IList<FieldDef> fields, T values, object id)
        {
            var sql = "UPDATE " + Quote(def.Table) + " SET " + string.Join(", ", fields.Select((f, i) => Quote(f.Name) + " = @p" + i))
                + " WHERE " + Quote(def.PrimaryKey.Name) + " = @p" + fields.Count;
            var args = fields.Select(f => Value(f, values)).ToList();
            args.Add(id);
            return Execute(db, sql, args);
        }

        public static void Update<T>(this IDbConnection db, params T[] objs)
        {
            var def = ModelDef.Get(typeof(T));
            var fields = def.Fields.Where(f => !f.IsPrimaryKey).ToList();
            foreach (var obj in objs)
                UpdateFields(db, def, fields, obj, def.PrimaryKey.Property.GetValue(obj));
        }

        public static void UpdateAll<T>(this IDbConnection db, IEnumerable<T> objs)
        {
            db.Update(objs.ToArray());
        }

        /// <summary>Writes the fields named in onlyFields (new { x.A, x.B } or x => x.A) from model into every row matching where.</summary>
        public static int UpdateOnly<T, TKey>(this IDbConnection db, T model, Expression<Func<T, TKey>> onlyFields, Expression<Func<T, bool>> where)
        {
            var def = ModelDef.Get(typeof(T));
            var names = new List<string>();
            var body = onlyFields.Body is UnaryExpression u ? u.Operand : onlyFields.Body;
            if (body is NewExpression ne)
                names.AddRange(ne.Arguments.Select(a => ((MemberExpression)(a is UnaryExpression ua ? ua.Operand : a)).Member.Name));
            else if (body is MemberExpression me)
                names.Add(me.Member.Name);
            var fields = def.Fields.Where(f => names.Contains(f.Name)).ToList();
            // Matching rows are found in memory and each is updated by its key, whereas OrmLite
            // issues one UPDATE with the expression as its WHERE clause. The count returned is the
            // number of rows matched.
            var rows = db.Select(where);
            foreach (var row in rows)
                UpdateFields(db, def, fields, model, def.PrimaryKey.Property.GetValue(row));
            return rows.Count;
        }

        public static int DeleteById<T>(this IDbConnection db, object id)
        {
            var def = ModelDef.Get(typeof(T));
            return Execute(db, "DELETE FROM " + Quote(def.Table) + " WHERE " + Quote(def.PrimaryKey.Name) + " = @p0", new[] { id });
        }

        public static int DeleteByIds<T>(this IDbConnection db, IEnumerable idValues)
        {
            var ids = idValues.Cast<object>().ToList();
            if (ids.Count == 0) return 0;
            var def = ModelDef.Get(typeof(T));
            return Execute(db, "DELETE FROM " + Quote(def.Table) + " WHERE " + Quote(def.PrimaryKey.Name) + " IN ("
                + string.Join(",", ids.Select((x, i) => "@p" + i)) + ")", ids);
        }

        public static int Delete<T>(this IDbConnection db, Func<SqlExpressionVisitor<T>, SqlExpressionVisitor<T>> where)
        {
            var def = ModelDef.Get(typeof(T));
            // The delete takes two steps: all rows are read to pick the keys in memory, then the
            // rows are deleted by key. OrmLite sends a single DELETE with a WHERE clause instead.
            var ids = db.Select<T>().Where(where(new SqlExpressionVisitor<T>()).Predicate).Select(r => def.PrimaryKey.Property.GetValue(r)).ToList();
            return db.DeleteByIds<T>(ids);
        }

        public static int DeleteAll<T>(this IDbConnection db)
        {
            return Execute(db, "DELETE FROM " + Quote(ModelDef.Get(typeof(T)).Table), null);
        }
    }
}
