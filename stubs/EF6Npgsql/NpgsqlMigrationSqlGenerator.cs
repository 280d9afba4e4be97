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

        private string Generate(AddForeignKeyOperation o)
        {
            return "ALTER TABLE " + Table(o.DependentTable) + " ADD CONSTRAINT " + Quote(o.Name) + " FOREIGN KEY (" + Quote(o.DependentColumns) + ") REFERENCES "
                + Table(o.PrincipalTable) + " (" + Quote(o.PrincipalColumns) + ")" + (o.CascadeDelete ? " ON DELETE CASCADE" : "");
        }

        // PostgreSQL's index names are per schema, SQL Server's per table: the table's name goes in front.
        private string Generate(CreateIndexOperation o)
        {
            return "CREATE " + (o.IsUnique ? "UNIQUE " : "") + "INDEX " + Quote(Table(o.Table, false) + "_" + o.Name) + " ON " + Table(o.Table) + " (" + Quote(o.Columns) + ")";
        }

        // Inserts into __MigrationHistory: the provider's own statement with its parameters written as literals.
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
                : c.IsIdentity && c.Type == PrimitiveTypeKind.Guid ? "uuid DEFAULT gen_random_uuid()"
                : Type(c);
            return type + (c.IsNullable == false ? " NOT NULL" : "");
        }

        private static string Type(ColumnModel c)
        {
            switch (c.Type)
            {
                case PrimitiveTypeKind.Binary: return "bytea";
                case PrimitiveTypeKind.Boolean: return "boolean";
                case PrimitiveTypeKind.DateTime: return "timestamp";
                case PrimitiveTypeKind.Guid: return "uuid";
                case PrimitiveTypeKind.Int32: return "integer";
                case PrimitiveTypeKind.Int64: return "bigint";
                case PrimitiveTypeKind.String: return c.MaxLength != null ? "varchar(" + c.MaxLength + ")" : "text";
                default: throw new NotSupportedException("Column type " + c.Type);
            }
        }

        private static string Literal(object value)
        {
            if (value == null || value is DBNull) return "NULL";
            if (value is byte[]) return "'\\x" + BitConverter.ToString((byte[])value).Replace("-", "") + "'";
            return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }
    }
}
