using System.Text;

namespace selletia.Utils
{
    public static class StringBuilderExtentions
    {
        /// <summary>
        /// Appends "column operator 'value'", joined to earlier conditions with AND. Single quotes
        /// in value are doubled, so the value stays one SQL string literal.
        /// </summary>
        public static StringBuilder AddWhereClause(this StringBuilder sqlWhere, string column, string value, string sqlOperator)
        {
            if (sqlWhere.Length > 0)
            {
                sqlWhere.Append(" AND ");
            }
            return sqlWhere.AppendFormat("{0} {1} '{2}'", column, sqlOperator, value.Replace("'", "''"));
        }
    }
}
