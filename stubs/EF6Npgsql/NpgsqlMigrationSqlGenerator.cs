// Stand-in for EntityFramework6.Npgsql's NpgsqlMigrationSqlGenerator: writes PostgreSQL DDL for EF6 migrations.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EF6Npgsql
{
    public class NpgsqlMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            return migrationOperations.Select(o => new MigrationStatement { Sql = Generate((dynamic)o) }).ToList();
        }

        private string Generate(CreateTableOperation o)
        {
            var columns = o.Columns.Select(c => Quote(c.Name) + " " + Column(c)).ToList();
            if (o.PrimaryKey != null)
            {
                columns.Add("CONSTRAINT " + Quote(o.PrimaryKey.Name) + " PRIMARY KEY (" + Quote(o.PrimaryKey.Columns) + ")");
            }
            return "CREATE TABLE " + Table(o.Name) + " (" + string.Join(", ", columns) + ")";
        }

        private string Generate(DropTableOperation o)
        {
            return "DROP TABLE " + Table(o.Name);
        }

        private string Generate(AddColumnOperation o)
        {
            var c = o.Column;
            var fill = c.IsNullable == false && c.DefaultValue == null && c.DefaultValueSql == null && !c.IsIdentity;
            return "ALTER TABLE " + Table(o.Table) + " ADD " + Quote(c.Name) + " " + Column(c) + (fill ? " DEFAULT " + Literal(c.ClrDefaultValue) : "");
        }

        private string Generate(DropColumnOperation o)
        {
            return "ALTER TABLE " + Table(o.Table) + " DROP COLUMN " + Quote(o.Name);
        }

        private string Generate(AlterColumnOperation o)
        {
            var c = o.Column;
            var column = "ALTER COLUMN " + Quote(c.Name);
            var sql = "ALTER TABLE " + Table(o.Table) + " " + column + " TYPE " + Type(c) + " USING " + Quote(c.Name) + "::" + Type(c) + ", "
                + column + (c.IsNullable == false ? " SET NOT NULL" : " DROP NOT NULL");
            if (!c.IsIdentity)
            {
                sql += ", " + column + (Default(c) == "" ? " DROP DEFAULT" : " SET" + Default(c));
            }
            return sql;
        }

        private string Generate(RenameColumnOperation o)
        {
            return "ALTER TABLE " + Table(o.Table) + " RENAME COLUMN " + Quote(o.Name) + " TO " + Quote(o.NewName);
        }

        private string Generate(AddPrimaryKeyOperation o)
        {
            return "ALTER TABLE " + Table(o.Table) + " ADD CONSTRAINT " + Quote(o.Name) + " PRIMARY KEY (" + Quote(o.Columns) + ")";
        }

        private string Generate(DropPrimaryKeyOperation o)
        {
            return "ALTER TABLE " + Table(o.Table) + " DROP CONSTRAINT " + Quote(o.Name);
        }

        private string Generate(AddForeignKeyOperation o)
        {
            return "ALTER TABLE " + Table(o.DependentTable) + " ADD CONSTRAINT " + Quote(o.Name) + " FOREIGN KEY (" + Quote(o.DependentColumns) + ") REFERENCES "
                + Table(o.PrincipalTable) + " (" + Quote(o.PrincipalColumns) + ")" + (o.CascadeDelete ? " ON DELETE CASCADE" : "");
        }

        private string Generate(DropForeignKeyOperation o)
        {
            return "ALTER TABLE " + Table(o.DependentTable) + " DROP CONSTRAINT " + Quote(o.Name);
        }

        // PostgreSQL's index names are per schema, SQL Server's per table: the table's name goes in front.
        private string Generate(CreateIndexOperation o)
        {
            return "CREATE " + (o.IsUnique ? "UNIQUE " : "") + "INDEX " + Quote(Table(o.Table, false) + "_" + o.Name) + " ON " + Table(o.Table) + " (" + Quote(o.Columns) + ")";
        }

        private string Generate(DropIndexOperation o)
        {
            return "DROP INDEX " + Quote(Table(o.Table, false) + "_" + o.Name);
        }

        private string Generate(SqlOperation o)
        {
            return o.Sql;
        }

        // Inserts into (or deletes from) __MigrationHistory: the provider's own statement with its parameters written as literals.
        private string Generate(HistoryOperation o)
        {
            return string.Join(";\n", o.CommandTrees.Select(tree =>
            {
                var command = NpgsqlServices.Instance.CreateCommandDefinition(tree).CreateCommand();
                return Regex.Replace(command.CommandText, @"@(\w+)", m => Literal(((DbParameter)command.Parameters[m.Groups[1].Value]).Value));
            }));
        }

        private static string Quote(string name)
        {
            return "\"" + name + "\"";
        }

        private static string Quote(IEnumerable<string> names)
        {
            return string.Join(", ", names.Select(Quote));
        }

        private static string Table(string name, bool quote = true)
        {
            name = name.StartsWith("dbo.") ? name.Substring(4) : name;
            return quote ? Quote(name) : name;
        }

        private static string Column(ColumnModel c)
        {
            var type = c.IsIdentity && c.Type == PrimitiveTypeKind.Int32 ? "serial"
                : c.IsIdentity && c.Type == PrimitiveTypeKind.Int64 ? "bigserial"
                : c.IsIdentity && c.Type == PrimitiveTypeKind.Guid ? "uuid DEFAULT gen_random_uuid()"
                : Type(c);
            return type + (c.IsNullable == false ? " NOT NULL" : "") + Default(c);
        }

        private static string Default(ColumnModel c)
        {
            return c.DefaultValueSql != null ? " DEFAULT " + c.DefaultValueSql : c.DefaultValue != null ? " DEFAULT " + Literal(c.DefaultValue) : "";
        }

        private static string Type(ColumnModel c)
        {
            switch (c.Type)
            {
                case PrimitiveTypeKind.Binary: return "bytea";
                case PrimitiveTypeKind.Boolean: return "boolean";
                case PrimitiveTypeKind.Byte: return "smallint";
                case PrimitiveTypeKind.DateTime: return "timestamp";
                case PrimitiveTypeKind.DateTimeOffset: return "timestamptz";
                case PrimitiveTypeKind.Time: return "time";
                case PrimitiveTypeKind.Decimal: return "numeric(" + (c.Precision ?? 18) + "," + (c.Scale ?? 2) + ")";
                case PrimitiveTypeKind.Double: return "double precision";
                case PrimitiveTypeKind.Single: return "real";
                case PrimitiveTypeKind.Guid: return "uuid";
                case PrimitiveTypeKind.Int16: return "smallint";
                case PrimitiveTypeKind.Int32: return "integer";
                case PrimitiveTypeKind.Int64: return "bigint";
                case PrimitiveTypeKind.String: return c.MaxLength != null ? "varchar(" + c.MaxLength + ")" : "text";
                default: throw new NotSupportedException("Column type " + c.Type);
            }
        }

        private static string Literal(object value)
        {
            if (value == null || value is DBNull) return "NULL";
            if (value is bool) return (bool)value ? "true" : "false";
            if (value is byte[]) return "'\\x" + BitConverter.ToString((byte[])value).Replace("-", "") + "'";
            if (value is DateTime) return "'" + ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "'";
            if (value is string || value is Guid || value is DateTimeOffset || value is TimeSpan) return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
