// Stand-in for the framework's database configuration (Eco.Persistence.Configuration) and OR mapping
// definitions (Eco.Persistence.ORMapping): one table per persistent class, named with the slot prefix.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Eco.Persistence.Configuration
{
    public enum DataBaseEngine { SqlServer, MySQL, PostgreSQL, VistaDB, SqlCe }
    public enum IdentifierCharacterMode { Any, Upper, Lower }

    public class KeyMapperDefinition
    {
        public string Name { get; set; }
        public string MapperTypeName { get; set; }
    }

    public class PersistenceMapperDefinition
    {
        public string Name { get; set; }
        public string MapperTypeName { get; set; }
        public string ColumnType { get; set; }
    }

    public class PersistenceMapperDefinitionCollection : List<PersistenceMapperDefinition>
    {
        public PersistenceMapperDefinition FindByName(string name) => this.FirstOrDefault(p => p.Name == name);
    }

    public class SqlDatabaseConfig
    {
        public DataBaseEngine Engine { get; set; }
        public string BooleanTrueLiteral { get; set; }
        public string DateTimeFormat { get; set; }
        public string DropColumnsByRecreateTableTemplate { get; set; }
        public string DropColumnTemplate { get; set; }
        public string DropIndexTemplate { get; set; }
        public string DropTableTemplate { get; set; }
        public string GuidFormat { get; set; }
        public string LengthFunctionName { get; set; }
        public string MultiTenantPrefix { get; set; } = "";
        public string SQLforNotNull { get; set; }
        public string SqlPostQuoteChar { get; set; }
        public string SqlPreQuoteChar { get; set; }
        public string SqlQuoteChar { get; set; }
        public string SqlScriptCommentStart { get; set; }
        public string SqlScriptCommentStop { get; set; }
        public string SqlScriptCommitTransaction { get; set; }
        public string SqlScriptRollBackTransaction { get; set; }
        public string SqlScriptSeparator { get; set; }
        public string SqlScriptStartTransaction { get; set; }
        public string SqlScriptTerminator { get; set; }
        public string SqlTopKeyword { get; set; }
        public string SystemTablePrefix { get; set; } = "ECO";
        public int DefaultStringLength { get; set; } = 255;
        public int FetchBlockSize { get; set; }
        public int MaxAliasNameLength { get; set; }
        public int MaxDbIdentifierLength { get; set; } = 128;
        public int MaxParamsInIdList { get; set; }
        public bool SupportsConstraintsInCreateTable { get; set; }
        public bool SupportsFilteredIndex { get; set; }
        public bool TablesTableHasIndex { get; set; }
        public bool UseSQL92Joins { get; set; }
        public bool UseTimestampTable { get; set; }
        public bool UseClockLog { get; set; }
        public bool UseTimestampColumn { get; set; }
        public DateTime DefaultDateTime { get; set; }
        public IdentifierCharacterMode IdentifierCharacterMode { get; set; }
        public List<KeyMapperDefinition> KeyMappers { get; } = new List<KeyMapperDefinition>();
        public PersistenceMapperDefinitionCollection PersistenceMappers { get; } = new PersistenceMapperDefinitionCollection();
        public List<string> ReservedWordsList { get; } = new List<string>();
    }

    public static class DatabaseEngineInitializer
    {
        /// <summary>
        /// This stub sets only the engine and a fixed list of persistence mappers. Quote
        /// characters, script templates, literals and limits keep whatever values the config
        /// already had, whereas the framework fills these in for the chosen engine.
        /// </summary>
        public static void InitializeDbEngineSettings(DataBaseEngine engine, SqlDatabaseConfig config)
        {
            config.Engine = engine;
            config.PersistenceMappers.Clear();
            foreach (var t in new[] { "System.String", "System.Int32", "System.Int64", "System.Int16", "System.Double", "System.Single", "System.Decimal", "System.Boolean", "System.DateTime", "System.Guid", "System.Byte[]", "System.TimeSpan" })
                config.PersistenceMappers.Add(new PersistenceMapperDefinition { Name = t, MapperTypeName = "Eco.Persistence.Default." + t.Substring(7).Replace("[]", "Array") });
        }
    }

    public static class Common
    {
        /// <summary>Expands &lt;Prefix&gt; to the system table prefix, puts the tenant prefix first and cuts the name to maxLength.</summary>
        public static string ExpandName(string name, string tableName, int maxLength, SqlDatabaseConfig config, string extra, bool addTenantPrefix)
        {
            var res = name.Replace("<Prefix>", config.SystemTablePrefix).Replace("<TableName>", tableName ?? "");
            if (addTenantPrefix) res = (config.MultiTenantPrefix ?? "") + res;
            if (maxLength > 0 && res.Length > maxLength) res = res.Substring(0, maxLength);
            return res;
        }
    }
}

namespace Eco.Persistence.ORMapping
{
    public enum EcoCompatibilityMode { Eco4 }

    public partial class DefaultORMappingBuilder
    {
        public bool ChildMapRootClass { get; set; }
        public string DefaultSingleLinkColumnName { get; set; } = "<Name>";
        public string IdColumnName { get; set; } = "ECO_ID";
        public string IdKeySignature { get; set; }
        public string IdMapperName { get; set; }
        public DatabaseDefinition Mapping { get; set; }

        public void Initialize(Eco.UmlRt.IEcoTypeSystem typeSystem, object oldMapping, Configuration.SqlDatabaseConfig config, bool isNew) => Build(typeSystem, config);

        public void PostCreateDb(Eco.Persistence.Connection.IDatabase db, Configuration.SqlDatabaseConfig config, DatabaseDefinition mapping) { }
        public void SaveMappingInfo(Eco.Persistence.Connection.IDatabase db, Configuration.SqlDatabaseConfig config, DatabaseDefinition mapping) { }
    }

    public class DatabaseDefinition
    {
        public ClassDefinitionCollection Classes { get; } = new ClassDefinitionCollection();
        public List<LinkTableDefinition> LinkTables { get; } = new List<LinkTableDefinition>();
    }

    public class ClassDefinitionCollection : List<ClassDefinition>
    {
        public ClassDefinition this[string name] => this.FirstOrDefault(c => c.Name == name);
    }

    public class FeatureDefinition
    {
        public string Name { get; set; }
        public List<ColumnDefinition> Columns { get; } = new List<ColumnDefinition>();
        public AliasDefinition Alias { get; set; }
    }

    public class AttributeDefinition : FeatureDefinition
    {
        public string ColumnTypesAsString { get; set; }
    }

    public class SingleLinkDefinition : FeatureDefinition
    {
        public ClassDefinition OtherEnd { get; set; }
    }

    public class FeatureDefinitionCollection : List<FeatureDefinition>
    {
        public FeatureDefinition this[string name] => this.FirstOrDefault(c => c.Name == name);
    }

    public class ClassDefinition
    {
        public string Name { get; set; }
        public int ClassId { get; set; }
        public AliasDefinition MainAlias { get; set; }
        public List<AliasDefinition> AllAliases { get; } = new List<AliasDefinition>();
        public FeatureDefinitionCollection Features { get; } = new FeatureDefinitionCollection();
    }

    public class KeyDefinition
    {
        public List<ColumnReference> KeyColumns { get; } = new List<ColumnReference>();
    }

    public class AliasDefinition
    {
        public TableDefinition Table { get; set; }
        public ColumnReference StartTimeColumn { get; set; }
        public ColumnReference StopTimeColumn { get; set; }
        public KeyDefinition IdKey { get; set; } = new KeyDefinition();
    }

    public class ColumnReference
    {
        public ColumnDefinition Column { get; set; }
    }

    public class ColumnDefinition
    {
        public string Name { get; set; }
        public string SqlName { get; set; }
        public string SqlType { get; set; }
        public TableDefinition Table { get; set; }
    }

    public class IndexDefinition
    {
        public string Name { get; set; }
        public List<ColumnDefinition> Columns { get; } = new List<ColumnDefinition>();
        public bool IsPrimary { get; set; }
        public bool IsUnique { get; set; }
        public bool IsFilteredOnNotNull { get; set; }
    }

    public class TableDefinition
    {
        public string SqlName { get; set; }
        public IndexDefinition PrimaryKeyIndex { get; set; }
        public List<IndexDefinition> Indices { get; } = new List<IndexDefinition>();
        public List<ColumnDefinition> Columns { get; } = new List<ColumnDefinition>();
    }

    public static class DbMetaSupport
    {
        /// <summary>The primary key as a table constraint, for a CREATE TABLE or an ALTER TABLE … ADD.</summary>
        public static string SqlForPrimaryKey(IndexDefinition index, Configuration.SqlDatabaseConfig config)
            => "CONSTRAINT " + index.Name + " PRIMARY KEY (" + string.Join(", ", index.Columns.Select(c => c.SqlName)) + ")";

        public static string SqlForSecondaryIndex(IndexDefinition index, Configuration.SqlDatabaseConfig config)
            => "CREATE " + (index.IsUnique ? "UNIQUE " : "") + "INDEX " + index.Name + " ON " + index.Columns[0].Table.SqlName + " (" + string.Join(", ", index.Columns.Select(c => c.SqlName)) + ")";
    }
}
