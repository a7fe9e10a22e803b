using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BelleFen.Util.Extensions;

namespace BelleFen.Util.Types
{
	/// <summary>
	/// A table whose columns are named at run time; each cell holds any number of values, and a
	/// cell without values stands for its column's default.
	/// </summary>
	[Serializable]
	public class DynamicTable
	{
		private readonly List<DynamicTableColumn> m_columns = new List<DynamicTableColumn>();
		private readonly List<DynamicTableRow> m_rows = new List<DynamicTableRow>();

		public DynamicTable( string[] columnNames )
		{
			foreach ( var columnName in columnNames ) {
				AddColumn( columnName, null );
			}
		}

		public IEnumerable<DynamicTableColumn> Columns { get { return m_columns; } }

		public IEnumerable<DynamicTableRow> Rows { get { return m_rows; } }

		public DynamicTableColumn AddColumn( string name, object defaultValue )
		{
			if ( GetColumn( name ) != null ) {
				throw new ArgumentException( "The table already has a column named " + name, "name" );
			}
			var column = new DynamicTableColumn( name, defaultValue );
			m_columns.Add( column );
			return column;
		}

		public DynamicTableRow NewRow()
		{
			var row = new DynamicTableRow( this );
			m_rows.Add( row );
			return row;
		}

		/// <summary>
		/// Adds a row holding one value per column, in column order.
		/// </summary>
		public DynamicTableRow NewRow( params object[] values )
		{
			if ( values.Length > m_columns.Count ) {
				throw new ArgumentException( "More values than columns.", "values" );
			}
			var row = NewRow();
			for ( int i = 0; i < values.Length; i++ ) {
				row[m_columns[i].Name].Add( values[i] );
			}
			return row;
		}

		internal DynamicTableColumn GetColumn( string name )
		{
			return m_columns.FirstOrDefault( c => string.Equals( c.Name, name, StringComparison.Ordinal ) );
		}
	}

	[Serializable]
	public class DynamicTableColumn
	{
		internal DynamicTableColumn( string name, object defaultValue )
		{
			Name = name;
			DefaultValue = defaultValue;
		}

		public string Name { get; private set; }

		public object DefaultValue { get; private set; }
	}

	[Serializable]
	public class DynamicTableRow
	{
		private readonly DynamicTable m_table;
		private readonly Dictionary<string, DynamicTableCell> m_cells = new Dictionary<string, DynamicTableCell>();

		internal DynamicTableRow( DynamicTable table )
		{
			m_table = table;
		}

		/// <summary>
		/// One cell per column of the table, in column order.
		/// </summary>
		public IEnumerable<DynamicTableCell> Cells
		{
			get { return m_table.Columns.Select( c => this[c.Name] ).ToList(); }
		}

		public DynamicTableCell this[string columnName]
		{
			get {
				DynamicTableCell cell;
				if ( !m_cells.TryGetValue( columnName, out cell ) ) {
					var column = m_table.GetColumn( columnName );
					if ( column == null ) {
						throw new KeyNotFoundException( "The table has no column named " + columnName );
					}
					cell = new DynamicTableCell( column );
					m_cells.Add( columnName, cell );
				}
				return cell;
			}
		}

		/// <summary>
		/// True when the cell holds no value of its own and so stands for the column default.
		/// </summary>
		public bool IsCellDefault( string columnName )
		{
			return !this[columnName].HasValues;
		}
	}

	[Serializable]
	public class DynamicTableCell : IEnumerable<object>
	{
		private readonly DynamicTableColumn m_column;
		private readonly List<object> m_values = new List<object>();

		internal DynamicTableCell( DynamicTableColumn column )
		{
			m_column = column;
		}

		public string ColumnName { get { return m_column.Name; } }

		public bool HasValues { get { return m_values.Count > 0; } }

		public void Add( object value )
		{
			m_values.Add( value );
		}

		/// <summary>
		/// The cell's first value, or the column default when it has none, converted to T.
		/// </summary>
		public T CastValue<T>()
		{
			return ( HasValues ? m_values[0] : m_column.DefaultValue ).CastValue<T>();
		}

		public IEnumerator<object> GetEnumerator()
		{
			return m_values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
