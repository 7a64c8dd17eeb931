/*
 * Loads the tables configured for one clearing-rule item and links them into a parent/child tree
 * of ClearTable nodes. The constructor queries the rule content rows once and then makes several
 * passes over them. It creates one node per table name and marks the parentless one as main, sets
 * each child's ParentTable, collects the distinct parent names, and gathers each parent's children
 * into a new set. Nodes are kept by table name in DicClearTable, which every later pass uses for
 * lookups.
 */
using Kingdee.BOS.App.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Kingdee.BOS.App.ClearAndInitDataPlugIn.ClearContent
{
    class TableRelation
    {
        private ClearTable _mainTable;

        public ClearTable MainTable
        {
            get
            {
                return _mainTable;
            }
            set
            {
                _mainTable = value;
            }
        }

        public Dictionary<string, ClearTable> DicClearTable
        {
            get
            {
                return _dicClearTable;
            }
            set
            {
                _dicClearTable = value;
            }
        }

        private Dictionary<string, ClearTable> _dicClearTable = new Dictionary<string, ClearTable>();

        public TableRelation(Context ctx, int itemId)
        {
            _dicClearTable.Clear();
            string sql = string.Format(" select FITEMID,FEntryID,FTABLENAME,FPRIMARYKEY,FPARENTTABLE from T_BAS_CLEARRULECONTENT where FITEMID = {0} ", itemId);
            DataTable dt = new DataTable();
            try
            {
                dt = DBUtils.ExecuteDataSet(ctx, sql).Tables[0];
            }
            catch (Exception ex)
            {
                throw ex;
            }
            foreach (DataRow row in dt.Rows)
            {
                ClearTable clearTable = new ClearTable(row["FTABLENAME"] as string, row["FPRIMARYKEY"] as string, null, null);
                // A row with a blank parent becomes the main table; if several rows have none, the
                // last one read wins.
                if (string.IsNullOrWhiteSpace(row["FPARENTTABLE"] as string))
                {
                    _mainTable = clearTable;
                }
                // Dictionary.Add throws if a table name appears twice for the item, and the
                // default comparer makes keys case-sensitive.
                _dicClearTable.Add(row["FTABLENAME"] as string, clearTable);
            }
            foreach (DataRow row in dt.Rows)
            {
                if (!string.IsNullOrWhiteSpace(row["FPARENTTABLE"] as string))
                {
                    // Linking happens in a second pass because a parent's row may come after its
                    // child's. The parent name must exactly match one of this item's table names,
                    // or the indexer throws KeyNotFoundException.
                    _dicClearTable[row["FTABLENAME"] as string].ParentTable = _dicClearTable[row["FPARENTTABLE"] as string];
                }
            }
            HashSet<string> parentTables = new HashSet<string>();
            foreach (DataRow row in dt.Rows)
            {
                var parentTable = row["FPARENTTABLE"] as string;
                if (!string.IsNullOrWhiteSpace(parentTable))
                {
                    parentTables.Add(parentTable);
                }
            }
            HashSet<ClearTable> hashTables;
            foreach (var item in parentTables)
            {
                hashTables = new HashSet<ClearTable>();
                foreach (DataRow row in dt.Rows)
                {
                    // This comparison ignores case, unlike the dictionary lookups above and below.
                    if (string.Compare(row["FPARENTTABLE"] as string,item,true)==0)
                    {
                        hashTables.Add(_dicClearTable[row["FTABLENAME"] as string]);
                    }
                }
                // Each parent gets a fresh set that replaces any previous ChildTables value, and
                // tables that are never a parent keep null.
                _dicClearTable[item].ChildTables = hashTables;
            }
        }
    }
}
