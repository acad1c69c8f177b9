/*
 * Wraps the rows of a DataTable in DynamicDataRow objects so that columns can be read and written
 * as properties. Each wrapper holds the live DataRow, so a write through it changes the table.
 * Callers can take one row by index, or all rows typed either as DynamicDataRow or as dynamic.
 */
using System.Data;
using System.Collections.Generic;

namespace brarorio.srv.dbcommon
{
    public static class DataTableDynamicExtensions
    {
        /// <summary>
        /// выбрать строку как динамический объект
        /// </summary>
        /// <param name="index">номер строки</param>
        public static dynamic DynamicRow(this DataTable dt, int index)
        {
            // An index outside the Rows range makes the DataRowCollection indexer throw
            // IndexOutOfRangeException before any wrapper is built.
            var row = dt.Rows[index];
            return new DynamicDataRow(row);
        }
        /// <summary>
        /// преобразовать в список строк как динамических объектов
        /// </summary>
        public static List<DynamicDataRow> DynamicDataRows(this DataTable dt)
        {
            var rows = new List<DynamicDataRow>();
            foreach (DataRow dr in dt.Rows)
                rows.Add(new DynamicDataRow(dr));
            return rows;
        }

        /// <summary>
        /// преобразовать в список строк как динамических объектов
        /// </summary>
        public static List<dynamic> DynamicRows(this DataTable dt)
        {
            var rows = new List<dynamic>();
            foreach (DataRow dr in dt.Rows)
                rows.Add(new DynamicDataRow(dr));
            return rows;
        }

    }
}
