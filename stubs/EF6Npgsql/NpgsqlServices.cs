// Stand-in for EntityFramework6.Npgsql's NpgsqlServices: SQL Server's generator writes the statement, translated here to PostgreSQL.
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.SqlServer;
using Npgsql;

namespace EF6Npgsql
{
    public class NpgsqlServices : DbProviderServices
    {
        public static readonly NpgsqlServices Instance = new NpgsqlServices();

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "2008";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(manifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var marks = new TreeMarks();
            var query = commandTree as DbQueryCommandTree;
            if (query != null)
            {
                commandTree = new DbQueryCommandTree(query.MetadataWorkspace, query.DataSpace, query.Query.Accept(marks), false, query.UseDatabaseNullSemantics);
            }
            var sqlCommand = SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            var command = new NpgsqlCommand(SqlTranslator.Translate(sqlCommand.CommandText, marks.Concat && !marks.Plus));
            foreach (DbParameter p in sqlCommand.Parameters)
            {
                command.Parameters.Add(new NpgsqlParameter(p.ParameterName, p.DbType) { Value = p.Value });
            }
            return CreateCommandDefinition(command);
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            try
            {
                using (var c = new NpgsqlConnection(connection.ConnectionString))
                {
                    c.Open();
                }
                return true;
            }
            catch (PostgresException e) when (e.SqlState == "3D000")
            {
                return false;
            }
        }

        // Turns comparisons with bool constants (SQL Server's generator writes them as 1/0) into the operand or its negation, and notes string concatenation.
        private class TreeMarks : DefaultExpressionVisitor
        {
            public bool Concat;
            public bool Plus;

            public override DbExpression Visit(DbComparisonExpression expression)
            {
                var constant = (expression.Right as DbConstantExpression) ?? (expression.Left as DbConstantExpression);
                if (constant == null || !(constant.Value is bool))
                {
                    return base.Visit(expression);
                }
                var operand = (constant == expression.Right ? expression.Left : expression.Right).Accept(this);
                return (bool)constant.Value == (expression.ExpressionKind == DbExpressionKind.Equals) ? operand : operand.Not();
            }

            public override DbExpression Visit(DbFunctionExpression expression)
            {
                Concat |= expression.Function.FullName == "Edm.Concat";
                return base.Visit(expression);
            }

            public override DbExpression Visit(DbArithmeticExpression expression)
            {
                Plus |= expression.ExpressionKind == DbExpressionKind.Plus;
                return base.Visit(expression);
            }
        }
    }
}
