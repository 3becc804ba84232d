// Stand-in for the framework's OR mapping and object persistence (Eco.Persistence): one table per
// persistent class, named with the slot's MultiTenantPrefix, with the id column the DefaultORMappingBuilder
// names, a column per attribute and single link, and a link table per many-to-many end. Keys come from the
// ECO_ID table. Creating the schema and evolving it add the tables and columns that are missing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Eco.ObjectImplementation;
using Eco.Persistence.Configuration;
using Eco.Persistence.Connection;
using Eco.Persistence.ORMapping;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Persistence
{
    internal static class ObjectStore
    {
        /// <summary>The columns of a versioned class's table that hold when each row's version started and stopped;
        /// the current version stops at int.MaxValue.</summary>
        internal const string StartTime = "ECO_STARTTIME", StopTime = "ECO_STOPTIME";
        private const int Current = int.MaxValue;

        /// <summary>The timestamp of a new commit, from the timestamp table; with the clock log on, the clock time of
        /// each timestamp is logged.</summary>
        private static int NextTimestamp(IDatabase db, SqlDatabaseConfig cfg)
        {
            var table = Name(cfg, "ECO_TIMESTAMP");
            Exec(db, "UPDATE " + table + " SET ECO_TIMESTAMP = ECO_TIMESTAMP + 1");
            var ts = Convert.ToInt32(Select(db, "SELECT ECO_TIMESTAMP FROM " + table)[0]["ECO_TIMESTAMP"]);
            if (cfg.UseClockLog)
            {
                var last = Name(cfg, "ECO_LASTCLOCK");
                var now = ("now", (object)DateTime.Now, DbTypeFor(typeof(DateTime), cfg.Engine));
                var tsPar = ("ts", (object)ts, DbType.Int32);
                var previous = Select(db, "SELECT LASTCLOCKTIME, LASTTIMESTAMP FROM " + last);
                Exec(db, "INSERT INTO " + Name(cfg, "ECO_CLOCKLOG") + " (LASTCLOCKTIME, LASTTIMESTAMP, THISCLOCKTIME, THISTIMESTAMP) VALUES (@lastclock, @lastts, @now, @ts)",
                    ("lastclock", previous.Count > 0 ? previous[0]["LASTCLOCKTIME"] : now.Item2, now.Item3), ("lastts", previous.Count > 0 ? previous[0]["LASTTIMESTAMP"] : ts, DbType.Int32), now, tsPar);
                Exec(db, previous.Count > 0 ? "UPDATE " + last + " SET LASTCLOCKTIME = @now, LASTTIMESTAMP = @ts" : "INSERT INTO " + last + " (LASTCLOCKTIME, LASTTIMESTAMP) VALUES (@now, @ts)", now, tsPar);
            }
            return ts;
        }

        /// <summary>The condition on the current version of a versioned class's rows; empty for another class.</summary>
        private static string CurrentOnly(ClassDefinition cd) => cd.MainAlias.StopTimeColumn == null ? "" : " AND " + StopTime + " = " + Current;

        // ------------------------------------------------------------------ mapping

        public static DatabaseDefinition MappingFor(PersistenceMapperAdo2 mapper, IEcoTypeSystem typeSystem)
        {
            var builder = mapper.EffectiveRunTimeMappingProvider ?? new DefaultORMappingBuilder();
            return builder.Build(typeSystem, mapper.SqlDatabaseConfig);
        }

        private static string Name(SqlDatabaseConfig cfg, string name) => Configuration.Common.ExpandName(name, "", cfg.MaxDbIdentifierLength, cfg, "", true);

        public static string IdTable(SqlDatabaseConfig cfg) => Name(cfg, "ECO_ID");
        public static string TablesTable(SqlDatabaseConfig cfg) => Name(cfg, "<Prefix>_TABLES");

        public static string SqlType(Type t, DataBaseEngine engine)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            bool pg = engine == DataBaseEngine.PostgreSQL, my = engine == DataBaseEngine.MySQL;
            if (u == typeof(string)) return pg ? "TEXT" : my ? "LONGTEXT" : engine == DataBaseEngine.SqlServer ? "NVARCHAR(MAX)" : "NTEXT";
            if (u == typeof(bool)) return pg ? "BOOLEAN" : "BIT";
            if (u == typeof(DateTime)) return pg ? "TIMESTAMP" : "DATETIME";
            if (u == typeof(double) || u == typeof(float)) return pg ? "DOUBLE PRECISION" : my ? "DOUBLE" : "FLOAT";
            if (u == typeof(decimal)) return "NUMERIC(28,8)";
            if (u == typeof(Guid)) return pg ? "UUID" : my ? "CHAR(36)" : "UNIQUEIDENTIFIER";
            if (u == typeof(byte[])) return pg ? "BYTEA" : my ? "LONGBLOB" : "IMAGE";
            if (u == typeof(long) || u == typeof(TimeSpan)) return "BIGINT";
            return "INTEGER";
        }

        private static DbType DbTypeFor(Type t, DataBaseEngine engine)
        {
            var u = Nullable.GetUnderlyingType(t) ?? t;
            if (u == typeof(string)) return DbType.String;
            if (u == typeof(bool)) return DbType.Boolean;
            // PostgreSQL's TIMESTAMP column, a date without a zone, takes no other.
            if (u == typeof(DateTime)) return engine == DataBaseEngine.PostgreSQL ? DbType.DateTime2 : DbType.DateTime;
            if (u == typeof(double) || u == typeof(float)) return DbType.Double;
            if (u == typeof(decimal)) return DbType.Decimal;
            if (u == typeof(Guid)) return DbType.Guid;
            if (u == typeof(byte[])) return DbType.Binary;
            if (u == typeof(long) || u == typeof(TimeSpan)) return DbType.Int64;
            return DbType.Int32;
        }

        private static object ToDbValue(object v)
        {
            if (v == null) return DBNull.Value;
            if (v is Enum) return Convert.ToInt32(v);
            if (v is TimeSpan ts) return ts.Ticks;
            // A date is stored as the clock reads, whatever its kind, as in the embedded database.
            if (v is DateTime dt) return DateTime.SpecifyKind(dt, DateTimeKind.Unspecified);
            if (v is EcoObject o) return (object)o.EcoKey ?? DBNull.Value;
            return v;
        }

        // ------------------------------------------------------------------ running SQL

        private static void Prepare(IQueryBase q, string sql, (string name, object value, DbType type)[] pars)
        {
            q.AssignSqlText(sql);
            foreach (var p in pars)
            {
                var dp = q.ParamByName(p.name);
                dp.DbType = p.type;
                dp.Value = p.value;
            }
        }

        private static void Exec(IDatabase db, string sql, params (string name, object value, DbType type)[] pars)
        {
            var q = db.GetExecQuery();
            try
            {
                Prepare(q, sql, pars);
                q.ExecSql();
            }
            finally { db.ReleaseExecQuery(q); }
        }

        private static List<Dictionary<string, object>> Select(IDatabase db, string sql, params (string name, object value, DbType type)[] pars)
        {
            var q = db.GetQuery();
            var res = new List<Dictionary<string, object>>();
            try
            {
                Prepare(q, sql, pars);
                q.Open();
                var names = ((Ado2IDatabaseImpl)db).LastColumnNames(q);
                while (!q.Eof)
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < names.Count; i++) row[names[i]] = q[i].Value;
                    res.Add(row);
                    q.Next();
                }
            }
            finally { db.ReleaseQuery(q); }
            return res;
        }

        public static void Execute(PersistenceMapperAdo2 mapper, IEnumerable<string> statements)
        {
            var db = mapper.GetDatabaseConnection(true);
            try
            {
                foreach (var sql in statements) Exec(db, sql);
            }
            finally { mapper.ReturnDatabaseConnection(db); }
        }

        // ------------------------------------------------------------------ schema

        private static string CreateTableSql(TableDefinition t, SqlDatabaseConfig cfg)
        {
            var cols = t.Columns.Select(c => c.SqlName + " " + c.SqlType + (t.PrimaryKeyIndex != null && t.PrimaryKeyIndex.Columns.Contains(c) ? " NOT NULL" : ""));
            var pk = t.PrimaryKeyIndex != null ? ", CONSTRAINT " + t.PrimaryKeyIndex.Name + " PRIMARY KEY (" + string.Join(", ", t.PrimaryKeyIndex.Columns.Select(c => c.SqlName)) + ")" : "";
            return "CREATE TABLE " + t.SqlName + " (" + string.Join(", ", cols) + pk + ")";
        }

        private static IEnumerable<TableDefinition> SystemTables(SqlDatabaseConfig cfg)
        {
            var idt = new TableDefinition { SqlName = IdTable(cfg) };
            idt.Columns.Add(new ColumnDefinition { Name = "PK", SqlName = "PK", SqlType = "INTEGER", Table = idt });
            idt.Columns.Add(new ColumnDefinition { Name = "BOLD_ID", SqlName = "BOLD_ID", SqlType = "INTEGER", Table = idt });
            idt.PrimaryKeyIndex = new IndexDefinition { Name = "pk_ecoid", IsPrimary = true };
            idt.PrimaryKeyIndex.Columns.Add(idt.Columns[0]);
            var tt = new TableDefinition { SqlName = TablesTable(cfg) };
            tt.Columns.Add(new ColumnDefinition { Name = "TABLENAME", SqlName = "TABLENAME", SqlType = "VARCHAR(255)", Table = tt });
            tt.PrimaryKeyIndex = new IndexDefinition { Name = "TABLENAME_pk", IsPrimary = true };
            tt.PrimaryKeyIndex.Columns.Add(tt.Columns[0]);
            // The evolve script that the server keeps (CommonServer.WriteEvolveScript and ReadEvolveScript).
            var mt = new TableDefinition { SqlName = Name(cfg, "<Prefix>_ORMAPPING") };
            mt.Columns.Add(new ColumnDefinition { Name = "ID", SqlName = "ID", SqlType = "INTEGER", Table = mt });
            mt.Columns.Add(new ColumnDefinition { Name = "ECO_ORMAPPING", SqlName = "ECO_ORMAPPING", SqlType = SqlType(typeof(string), cfg.Engine), Table = mt });
            return new[] { idt, tt, mt };
        }

        private static IEnumerable<TableDefinition> AllTables(DatabaseDefinition mapping, SqlDatabaseConfig cfg)
            => SystemTables(cfg).Concat(mapping.Classes.Select(c => c.MainAlias.Table)).Concat(mapping.LinkTables.Select(l => l.Table));

        /// <summary>The statements that add what the database lacks of the mapping: tables, then columns.</summary>
        public static List<string> EvolveScript(PersistenceMapperAdo2 mapper, IEcoTypeSystem typeSystem)
        {
            var cfg = mapper.SqlDatabaseConfig;
            var mapping = MappingFor(mapper, typeSystem);
            var res = new List<string>();
            var db = (Ado2IDatabaseImpl)mapper.GetDatabaseConnection(true);
            try
            {
                foreach (var t in AllTables(mapping, cfg))
                {
                    if (!db.TableExists(t.SqlName))
                    {
                        res.Add(CreateTableSql(t, cfg));
                        continue;
                    }
                    // The time columns of a table that becomes versioned are added by the server, with the new primary key.
                    var existing = db.ColumnNames(t.SqlName);
                    foreach (var c in t.Columns.Where(c => !existing.Contains(c.SqlName, StringComparer.OrdinalIgnoreCase) && c.SqlName != StartTime && c.SqlName != StopTime))
                        res.Add("ALTER TABLE " + t.SqlName + " ADD " + c.SqlName + " " + c.SqlType);
                }
                if (!db.TableExists(IdTable(cfg)) || Select(db, "SELECT BOLD_ID FROM " + IdTable(cfg)).Count == 0)
                    res.Add("INSERT INTO " + IdTable(cfg) + " (PK, BOLD_ID) VALUES (0, 0)");
            }
            finally { mapper.ReturnDatabaseConnection(db); }
            return res;
        }

        /// <summary>What the database lacks of the mapping: missing tables and columns; with extraColumns, also the
        /// columns of a mapped table that no field of the mapping names.</summary>
        public static void Differences(PersistenceMapperAdo2 mapper, IEcoTypeSystem typeSystem, List<string> result, bool extraColumns)
        {
            var db = (Ado2IDatabaseImpl)mapper.GetDatabaseConnection(true);
            try
            {
                foreach (var t in AllTables(MappingFor(mapper, typeSystem), mapper.SqlDatabaseConfig))
                {
                    if (!db.TableExists(t.SqlName))
                    {
                        result.Add("Table " + t.SqlName + " is missing");
                        continue;
                    }
                    var existing = db.ColumnNames(t.SqlName);
                    foreach (var c in t.Columns.Where(c => !existing.Contains(c.SqlName, StringComparer.OrdinalIgnoreCase)))
                        result.Add("Column " + t.SqlName + "." + c.SqlName + " is missing");
                    if (extraColumns)
                        foreach (var c in existing.Where(c => !t.Columns.Any(m => string.Equals(m.SqlName, c, StringComparison.OrdinalIgnoreCase))))
                            result.Add("Column " + t.SqlName + "." + c + " has no field in the model");
                }
            }
            finally { mapper.ReturnDatabaseConnection(db); }
        }

        public static void CreateSchema(PersistenceMapperAdo2 mapper, IEcoTypeSystem typeSystem, bool clean)
        {
            var cfg = mapper.SqlDatabaseConfig;
            if (clean)
            {
                var mapping = MappingFor(mapper, typeSystem);
                var db = mapper.GetDatabaseConnection(true);
                try
                {
                    foreach (var t in AllTables(mapping, cfg).Where(t => db.TableExists(t.SqlName)))
                        Exec(db, "DROP TABLE " + t.SqlName);
                }
                finally { mapper.ReturnDatabaseConnection(db); }
            }
            Execute(mapper, EvolveScript(mapper, typeSystem));
            SaveMappingInfo(mapper, typeSystem);
        }

        public static void SaveMappingInfo(PersistenceMapperAdo2 mapper, IEcoTypeSystem typeSystem)
        {
            var cfg = mapper.SqlDatabaseConfig;
            var mapping = MappingFor(mapper, typeSystem);
            var db = mapper.GetDatabaseConnection(true);
            try
            {
                var known = Select(db, "SELECT TABLENAME FROM " + TablesTable(cfg)).Select(r => r["TABLENAME"] as string).ToList();
                foreach (var t in AllTables(mapping, cfg).Where(t => !known.Contains(t.SqlName, StringComparer.OrdinalIgnoreCase)))
                    Exec(db, "INSERT INTO " + TablesTable(cfg) + " (TABLENAME) VALUES (@name)", ("name", t.SqlName, DbType.String));
            }
            finally { mapper.ReturnDatabaseConnection(db); }
        }

        // ------------------------------------------------------------------ objects

        public static void AssignKeys(PersistenceMapperAdo2 mapper, IEnumerable<EcoObject> objects)
        {
            var db = mapper.GetDatabaseConnection(true);
            try
            {
                db.StartTransaction();
                AssignKeys(db, mapper.SqlDatabaseConfig, objects);
                db.Commit();
            }
            finally { mapper.ReturnDatabaseConnection(db); }
        }

        private static void AssignKeys(IDatabase db, SqlDatabaseConfig cfg, IEnumerable<EcoObject> objects)
        {
            var need = objects.Where(o => o.EcoKey == null).ToList();
            if (need.Count == 0) return;
            Exec(db, "UPDATE " + IdTable(cfg) + " SET BOLD_ID = BOLD_ID + @n", ("n", need.Count, DbType.Int32));
            var last = Convert.ToInt32(Select(db, "SELECT BOLD_ID FROM " + IdTable(cfg))[0]["BOLD_ID"]);
            var first = last - need.Count + 1;
            for (int i = 0; i < need.Count; i++) need[i].EcoKey = first + i;
        }

        /// <summary>
        /// Writes a block of changes made in another database with its keys kept: new objects are inserted
        /// with their key, deleted ones removed with their links, and the assigned members of the others updated.
        /// </summary>
        public static void ApplyBlock(PersistenceMapperAdo2 mapper, IDatabase db, Eco.DataRepresentation.Datablock block)
        {
            var builder = mapper.EffectiveRunTimeMappingProvider;
            var mapping = builder.Mapping;
            foreach (var oc in block.List)
            {
                var cls = (EcoClass)builder.TypeSystem.AllClasses[oc.ObjectId.ClassId];
                var cd = mapping.Classes[cls.Name];
                if (cd == null) continue;
                var table = cd.MainAlias.Table.SqlName;
                var idCol = cd.MainAlias.Table.PrimaryKeyIndex.Columns[0].SqlName;
                var idPar = ("id", (object)Convert.ToInt32(oc.ObjectId.Key), DbType.Int32);
                var links = mapping.LinkTables.Where(l => cls.ConformsTo(l.Owner)).ToList();
                var columns = new List<string>();
                var pars = new List<(string name, object value, DbType type)>();
                var linked = new List<(LinkTableDefinition table, Eco.DataRepresentation.ObjectIdList ids)>();
                for (int i = 0; i < oc.MemberCount && i < cls.AllStructuralFeatures.Count; i++)
                {
                    var f = (EcoFeature)cls.AllStructuralFeatures[i];
                    var fd = cd.Features.FirstOrDefault(d => d.Name == f.Name);
                    var m = oc.GetMember(i);
                    if (!oc.IsMemberAssigned(i)) continue;
                    if (m is Eco.DataRepresentation.MultiAssociationEnd me && links.FirstOrDefault(l => l.EndName == f.Name) is LinkTableDefinition lt)
                        linked.Add((lt, me.Ids));
                    if (fd == null) continue;
                    columns.Add(fd.Columns[0].SqlName);
                    if (m is Eco.DataRepresentation.SingleAssociationEnd se)
                        pars.Add(("p" + pars.Count, se.Id == null ? DBNull.Value : Convert.ToInt32(se.Id.Key), DbType.Int32));
                    else
                        pars.Add(("p" + pars.Count, m is Eco.DataRepresentation.ObjectContents.NullValue ? DBNull.Value : ToDbValue(m),
                            fd is SingleLinkDefinition ? DbType.Int32 : DbTypeFor(((EcoAttribute)f).ClrType, mapper.SqlDatabaseConfig.Engine)));
                }
                foreach (var lt in links.Where(l => oc.ExistenceState == Eco.DataRepresentation.ExistenceState.Destroyed || linked.Any(x => x.table == l)))
                    Exec(db, "DELETE FROM " + lt.Table.SqlName + " WHERE " + lt.Table.Columns[0].SqlName + " = @id", idPar);
                if (oc.ExistenceState == Eco.DataRepresentation.ExistenceState.Destroyed)
                    Exec(db, "DELETE FROM " + table + " WHERE " + idCol + " = @id", idPar);
                else if (oc.ExistenceState == Eco.DataRepresentation.ExistenceState.NotLoaded)
                    Exec(db, "INSERT INTO " + table + " (" + string.Join(", ", columns.Prepend(idCol)) + ") VALUES ("
                        + string.Join(", ", pars.Select(p => "@" + p.name).Prepend("@id")) + ")", pars.Append(idPar).ToArray());
                else if (columns.Count > 0)
                    Exec(db, "UPDATE " + table + " SET " + string.Join(", ", columns.Select((c, i) => c + " = @p" + i)) + " WHERE " + idCol + " = @id", pars.Append(idPar).ToArray());
                foreach (var (lt, ids) in linked)
                    foreach (var target in ids)
                        Exec(db, "INSERT INTO " + lt.Table.SqlName + " (" + lt.Table.Columns[0].SqlName + ", " + lt.Table.Columns[1].SqlName + ") VALUES (@id, @b)",
                            idPar, ("b", Convert.ToInt32(target.Key), DbType.Int32));
            }
        }

        public static void Fetch(PersistenceMapperAdo2 mapper, Eco.Handles.DefaultEcoSpace space)
        {
            using var timing = new PersistenceTiming(mapper.SqlDatabaseConfig.MultiTenantPrefix.TrimEnd('_') + "_Fetch");
            var ts = (EcoTypeSystem)space.TypeSystem;
            var mapping = MappingFor(mapper, ts);
            var byKey = new Dictionary<int, EcoObject>();
            var links = new List<(EcoObject obj, EcoFeature end, int key)>();
            var db = mapper.GetDatabaseConnection(true);
            try
            {
                foreach (var cd in mapping.Classes)
                {
                    var cls = (EcoClass)ts.AllClasses[cd.Name];
                    var idCol = cd.MainAlias.Table.PrimaryKeyIndex.Columns[0].SqlName;
                    foreach (var row in Select(db, "SELECT * FROM " + cd.MainAlias.Table.SqlName + " WHERE 1 = 1" + CurrentOnly(cd) + " ORDER BY " + idCol))
                    {
                        var obj = space.CreateObject(cls);
                        obj.EcoKey = Convert.ToInt32(row[idCol]);
                        byKey[obj.EcoKey.Value] = obj;
                        foreach (var fd in cd.Features)
                        {
                            var f = (EcoFeature)cls.AllStructuralFeatures[fd.Name];
                            row.TryGetValue(fd.Columns[0].SqlName, out var v);
                            if (fd is SingleLinkDefinition) { if (v != null) links.Add((obj, f, Convert.ToInt32(v))); }
                            else if (!(f.ReadOnly)) f.SetValue(obj, v);
                        }
                    }
                }
                foreach (var (obj, end, key) in links)
                    if (byKey.TryGetValue(key, out var target)) end.SetValue(obj, target);
                foreach (var lt in mapping.LinkTables)
                    foreach (var row in Select(db, "SELECT * FROM " + lt.Table.SqlName))
                        if (byKey.TryGetValue(Convert.ToInt32(row[lt.Table.Columns[0].SqlName]), out var owner) && byKey.TryGetValue(Convert.ToInt32(row[lt.Table.Columns[1].SqlName]), out var target))
                            ((IList)((EcoFeature)owner.EcoClass.AllStructuralFeatures[lt.EndName]).GetValue(owner)).Add(target);
            }
            finally { mapper.ReturnDatabaseConnection(db); }
            timing.ResultSize = byKey.Count;
        }

        public static void Save(PersistenceMapperAdo2 mapper, Eco.Handles.DefaultEcoSpace space, List<EcoObject> objects)
        {
            using var timing = new PersistenceTiming(mapper.SqlDatabaseConfig.MultiTenantPrefix.TrimEnd('_') + "_Update") { InputSize = objects.Count };
            var cfg = mapper.SqlDatabaseConfig;
            var mapping = MappingFor(mapper, space.TypeSystem);
            var db = mapper.GetDatabaseConnection(true);
            var keyless = objects.Where(o => o.EcoKey == null).ToList();
            try
            {
                db.StartTransaction();
                var referenced = objects.Where(o => !o.IsDeleted).SelectMany(o => o.EcoClass.AllFeatures.Where(f => f.Persistent && f is EcoAssociationEnd)
                    .SelectMany(f => f.GetValue(o) is IList l ? l.Cast<EcoObject>() : new[] { f.GetValue(o) as EcoObject })).Where(r => r != null);
                AssignKeys(db, cfg, objects.Concat(referenced).Where(o => !o.IsDeleted).Distinct());
                var ts = cfg.UseTimestampTable ? NextTimestamp(db, cfg) : 0;
                foreach (var obj in objects)
                {
                    var cd = mapping.Classes[obj.EcoClass.Name];
                    if (cd == null) continue;
                    var table = cd.MainAlias.Table.SqlName;
                    var idCol = cd.MainAlias.Table.PrimaryKeyIndex.Columns[0].SqlName;
                    var key = obj.EcoKey;
                    foreach (var lt in mapping.LinkTables.Where(l => obj.EcoClass.ConformsTo(l.Owner)))
                        Exec(db, "DELETE FROM " + lt.Table.SqlName + " WHERE " + lt.Table.Columns[0].SqlName + " = @id", ("id", key, DbType.Int32));
                    var versioned = cd.MainAlias.StopTimeColumn != null;
                    // A versioned object's current row is stopped, and a changed one gets a new current row.
                    if (versioned && key != null && !space.IsNew(obj))
                        Exec(db, "UPDATE " + table + " SET " + StopTime + " = @stop WHERE " + idCol + " = @id" + CurrentOnly(cd), ("stop", ts - 1, DbType.Int32), ("id", key, DbType.Int32));
                    if (obj.IsDeleted)
                    {
                        if (key != null && !versioned) Exec(db, "DELETE FROM " + table + " WHERE " + idCol + " = @id", ("id", key, DbType.Int32));
                        continue;
                    }
                    var pars = cd.Features.Select((fd, i) => ("p" + i, ToDbValue(((EcoFeature)obj.EcoClass.AllStructuralFeatures[fd.Name]).GetValue(obj)),
                        fd is SingleLinkDefinition ? DbType.Int32 : DbTypeFor(((EcoAttribute)obj.EcoClass.AllStructuralFeatures[fd.Name]).ClrType, mapper.SqlDatabaseConfig.Engine))).ToList();
                    var idPar = ("id", (object)key, DbType.Int32);
                    var times = versioned ? new[] { StartTime, StopTime } : new string[0];
                    if (versioned)
                        pars.AddRange(new[] { ("start", (object)ts, DbType.Int32), ("current", (object)Current, DbType.Int32) });
                    if (space.IsNew(obj) || versioned)
                        Exec(db, "INSERT INTO " + table + " (" + string.Join(", ", new[] { idCol }.Concat(cd.Features.Select(f => f.Columns[0].SqlName)).Concat(times)) + ") VALUES ("
                            + string.Join(", ", new[] { "@id" }.Concat(pars.Select(p => "@" + p.Item1))) + ")", pars.Append(idPar).ToArray());
                    else if (pars.Count > 0)
                        Exec(db, "UPDATE " + table + " SET " + string.Join(", ", cd.Features.Select((f, i) => f.Columns[0].SqlName + " = @p" + i)) + " WHERE " + idCol + " = @id", pars.Append(idPar).ToArray());
                    foreach (var lt in mapping.LinkTables.Where(l => obj.EcoClass.ConformsTo(l.Owner)))
                        foreach (EcoObject target in (IList)((EcoFeature)obj.EcoClass.AllStructuralFeatures[lt.EndName]).GetValue(obj))
                            Exec(db, "INSERT INTO " + lt.Table.SqlName + " (" + lt.Table.Columns[0].SqlName + ", " + lt.Table.Columns[1].SqlName + ") VALUES (@a, @b)",
                                ("a", key, DbType.Int32), ("b", target.EcoKey, DbType.Int32));
                }
                if (mapper.SyncHandler is SyncHandler sh)
                {
                    var changes = new Eco.DataRepresentation.Datablock();
                    var old = new Eco.DataRepresentation.Datablock();
                    foreach (var o in objects)
                    {
                        var state = o.IsDeleted ? Eco.DataRepresentation.ExistenceState.Destroyed : space.IsNew(o) ? Eco.DataRepresentation.ExistenceState.NotLoaded : Eco.DataRepresentation.ExistenceState.Existing;
                        changes.List.Add(o.IsDeleted ? new Eco.DataRepresentation.ObjectContents(Datablocks.IdOf(o)) { ExistenceState = state } : Datablocks.Contents(o, state));
                        if (space.SnapshotOf(o) is object[] snapshot) old.List.Add(Datablocks.Contents(o, Eco.DataRepresentation.ExistenceState.Existing, snapshot));
                    }
                    var args = new OnSubmittedCommitBlockArgs { CommitBlock = new CommitBlock(changes, old), ModelCheckSum = space.TypeSystem.CheckSum.ToString() };
                    ((TUpdateParameters)(args.OperationsParams = new TUpdateParameters())).Databases.Add(db);
                    sh.RaiseSubmitted(args);
                    space.LastCommitVersion = args.ReturnedPersistedCommitBlockHighestId;
                }
                db.Commit();
            }
            catch
            {
                db.RollBack();
                // The keys taken in the rolled back transaction may be handed out again.
                foreach (var o in keyless) o.EcoKey = null;
                throw;
            }
            finally { mapper.ReturnDatabaseConnection(db); }
        }
    }
}

namespace Eco.Persistence.ORMapping
{
    public class LinkTableDefinition
    {
        public EcoClass Owner { get; set; }
        public string EndName { get; set; }
        public TableDefinition Table { get; set; }
    }

    public partial class DefaultORMappingBuilder
    {
        /// <summary>The type system the mapping was last built for.</summary>
        internal IEcoTypeSystem TypeSystem { get; private set; }

        /// <summary>The mapping of a type system: a table per concrete persistent class and a link table per many-to-many end.</summary>
        public DatabaseDefinition Build(IEcoTypeSystem typeSystem, SqlDatabaseConfig cfg)
        {
            var res = new DatabaseDefinition();
            string N(string name) => Configuration.Common.ExpandName(name, "", cfg.MaxDbIdentifierLength, cfg, "", true);
            var classDefs = new Dictionary<IClass, ClassDefinition>();
            foreach (EcoClass c in typeSystem.AllClasses)
            {
                if (!c.Persistent || c.IsAbstract) continue;
                var table = new TableDefinition { SqlName = N(c.Name) };
                var id = new ColumnDefinition { Name = "ECO_ID", SqlName = IdColumnName.Replace("<TableName>", c.Name), SqlType = "INTEGER", Table = table };
                table.Columns.Add(id);
                table.PrimaryKeyIndex = new IndexDefinition { Name = "PK_" + table.SqlName, IsPrimary = true, IsUnique = true };
                table.PrimaryKeyIndex.Columns.Add(id);
                var alias = new AliasDefinition { Table = table };
                alias.IdKey.KeyColumns.Add(new ColumnReference { Column = id });
                if (cfg.UseTimestampTable && c.Versioned)
                {
                    // Each version is a row, current from its start timestamp to its stop timestamp.
                    var start = new ColumnDefinition { Name = ObjectStore.StartTime, SqlName = ObjectStore.StartTime, SqlType = "INTEGER", Table = table };
                    var stop = new ColumnDefinition { Name = ObjectStore.StopTime, SqlName = ObjectStore.StopTime, SqlType = "INTEGER", Table = table };
                    table.Columns.Add(start);
                    table.Columns.Add(stop);
                    table.PrimaryKeyIndex.Columns.Add(start);
                    alias.StartTimeColumn = new ColumnReference { Column = start };
                    alias.StopTimeColumn = new ColumnReference { Column = stop };
                }
                var cd = new ClassDefinition { Name = c.Name, ClassId = c.InternalIndex, MainAlias = alias };
                cd.AllAliases.Add(alias);
                classDefs[c] = cd;
                res.Classes.Add(cd);
            }
            foreach (var (c, cd) in classDefs.Select(kv => ((EcoClass)kv.Key, kv.Value)))
            {
                var table = cd.MainAlias.Table;
                foreach (var f in c.AllFeatures.Where(f => f.Persistent))
                {
                    if (f is EcoAttribute a)
                    {
                        var col = new ColumnDefinition { Name = a.Name, SqlName = a.Name, SqlType = ObjectStore.SqlType(a.ClrType, cfg.Engine), Table = table };
                        table.Columns.Add(col);
                        var ad = new AttributeDefinition { Name = a.Name, Alias = cd.MainAlias, ColumnTypesAsString = col.SqlType };
                        ad.Columns.Add(col);
                        cd.Features.Add(ad);
                    }
                    else if (f is EcoAssociationEnd e && !e.IsMulti)
                    {
                        var col = new ColumnDefinition { Name = e.Name, SqlName = DefaultSingleLinkColumnName.Replace("<Name>", e.Name), SqlType = "INTEGER", Table = table };
                        table.Columns.Add(col);
                        var sd = new SingleLinkDefinition { Name = e.Name, Alias = cd.MainAlias, OtherEnd = classDefs.TryGetValue(e.Class_, out var other) ? other : null };
                        sd.Columns.Add(col);
                        cd.Features.Add(sd);
                    }
                    else if (f is EcoAssociationEnd m && f.Owner == c)
                    {
                        var lt = new TableDefinition { SqlName = N(c.Name + "_" + m.Name) };
                        lt.Columns.Add(new ColumnDefinition { Name = c.Name, SqlName = c.Name + "ID", SqlType = "INTEGER", Table = lt });
                        lt.Columns.Add(new ColumnDefinition { Name = m.Name, SqlName = m.Name + "ID", SqlType = "INTEGER", Table = lt });
                        res.LinkTables.Add(new LinkTableDefinition { Owner = c, EndName = m.Name, Table = lt });
                    }
                }
            }
            Mapping = res;
            TypeSystem = typeSystem;
            return res;
        }
    }
}
