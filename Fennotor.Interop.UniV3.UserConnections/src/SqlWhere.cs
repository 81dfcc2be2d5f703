/*
 * Builds a SQL condition as a chain of nodes: Where starts a root, and each And or Or call returns
 * a new node pointing at the one it was called on, leaving that node unchanged so a chain can
 * branch. ToString walks back through the parents, joining one node's own conditions with AND and
 * joining a node to its parent's text with that node's operator.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennotor.Interop.UniV3.UserConnections
{
    public class SqlWhere
    {
        private enum WhereType
        {
            None,
            Root,
            And,
            Or
        }
        private WhereType Type;
        private string[] Conditions;
        private SqlWhere Parent;
        private SqlWhere(WhereType type, IEnumerable<string> conditions, SqlWhere parent)
        {
            Type = type;
            // Conditions are copied into an array here, so later changes to the passed collection
            // do not alter the clause.
            Conditions = conditions.ToArray();
            Parent = parent;
        }
        public static SqlWhere Where(IEnumerable<string> conditions)
        {
            return new SqlWhere(WhereType.Root, conditions, null);
        }
        public static SqlWhere Where(params string[] conditions)
        {
            return Where((IEnumerable<string>)conditions);
        }
        
        public SqlWhere And(IEnumerable<string> conditions)
        {
            return new SqlWhere(WhereType.And, conditions, this);
        }

        public SqlWhere And(params string[] conditions)
        {
            return And((IEnumerable<string>)conditions);
        }

        public SqlWhere Or(IEnumerable<string> conditions)
        {
            return new SqlWhere(WhereType.Or, conditions, this);
        }

        public SqlWhere Or(params string[] conditions)
        {
            return Or((IEnumerable<string>)conditions);
        }
        public override string ToString()
        {
            string relationalOperator;
            switch (Type)
            {
                case WhereType.Or:
                    relationalOperator = " OR ";
                    break;
                default:
                    relationalOperator = " AND ";
                    break;
            }
            var parts = new List<string>();
            if (Parent != null)
            {
                // The parent's text is put in front in brackets, so chains are read left to right.
                // For example Where("a").Or("b").And("c") gives (((a)) OR (b)) AND (c).
                parts.Add(string.Format("({0})", Parent.ToString()));
            }
            // Conditions passed in one call are always joined with AND, whatever the node's type;
            // a call with no conditions renders as ().
            parts.Add(string.Format("({0})", string.Join(" AND ", Conditions)));
            return string.Join(relationalOperator, parts);
        }
        public string ToString(bool includeKeyword)
        {
            var sql = ToString();
            // The WHERE keyword is added only when includeKeyword is true and the text is not
            // empty.
            if (includeKeyword && sql.Length > 0)
            {
                return string.Format("WHERE {0}", sql);
            }
            return sql;
        }
    }
}
