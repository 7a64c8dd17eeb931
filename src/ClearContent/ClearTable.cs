/*
 * Describes one table in a clearing rule: its name, primary-key column, optional parent table and
 * set of child tables, so tables can be linked into a parent/child tree. The nodes hold plain
 * mutable references, and TableRelation creates them first and links them afterwards.
 */
using System.Collections.Generic;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.ClearContent
{
    class ClearTable
    {
        private string _tableName;

        private string _primaryKey;

        private ClearTable _parentTable;

        /// <summary>
        /// The class overrides neither Equals nor GetHashCode, so this set compares nodes by
        /// reference. It stays null unless TableRelation finds this table named as the parent of
        /// some row.
        /// </summary>
        private HashSet<ClearTable> _childTables;

        public string TableName
        {
            get
            {
                return _tableName;
            }
            set
            {
                _tableName = value;
            }
        }

        public string Primarykey
        {
            get
            {
                return _primaryKey;
            }
            set
            {
                _primaryKey = value;
            }
        }

        public ClearTable ParentTable
        {
            get
            {
                return _parentTable;
            }
            set
            {
                _parentTable = value;
            }
        }

        public HashSet<ClearTable> ChildTables
        {
            get
            {
                return _childTables;
            }
            set
            {
                _childTables = value;
            }
        }


        /// <summary>
        /// Parent and children default to null so that every node can be created before any of them
        /// are linked.
        /// </summary>
        public ClearTable(string tableName, string primaryKey, ClearTable parentTable = null, HashSet<ClearTable> childTables = null)
        {
            _tableName = tableName;
            _primaryKey = primaryKey;
            _parentTable = parentTable;
            _childTables = childTables;
        }
    }
}
