/*
 * Exposes one DataRow as a dynamic object. Reading or writing a member reads or writes the column
 * with the same name. A DBNull value is returned as null on reads, and null is stored as DBNull on
 * writes.
 */
using System.Collections.Generic;
using System.Data;
using System.Dynamic;

namespace brarorio.srv.dbcommon
{
    public class DynamicDataRow : DynamicObject
    {
        DataRow DataRow;

        public DynamicDataRow(System.Data.DataRow dataRow)
        {
            this.DataRow = dataRow;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = null;
            try
            {
                // An unknown column name makes the indexer throw. The catch turns that into false,
                // which the runtime binder reports as a missing member.
                result = DataRow[binder.Name];
                if (result == System.DBNull.Value) result = null;
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            try
            {
                // Null is turned into DBNull so that the column value is cleared rather than the
                // write being rejected by the DataRow.
                if (value == null) value = System.DBNull.Value;
                DataRow[binder.Name] = value;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public override IEnumerable<string> GetDynamicMemberNames()
        {
            return base.GetDynamicMemberNames();
        }
    }
}
