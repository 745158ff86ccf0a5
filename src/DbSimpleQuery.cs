/*
 * Maps the public properties of T to columns of a SQLite table, and reads, counts, inserts,
 * updates and deletes rows through hand-built SQL. The constructor builds the column map and the
 * key list once, and each statement uses them to name columns and bind parameters. Reads go
 * through TryGetWhereSql, which turns a simple equality predicate into a one-parameter WHERE
 * clause; any other predicate makes the code load the whole table and filter it in memory. Writes
 * open the shared connection, run one reused command per item inside a transaction, commit, call
 * the matching virtual hook for each item, and close the connection in a finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace MediaManager.EF
{
	public class DbSimpleQuery<T>
	{
		protected string TableName { get; } = DbHelper.GetTableName<T>();
		private readonly DbContext context;
		/// <summary>
		/// Keyed by the column name that DbHelper.GetColumnName returns. Values render as that name
		/// through ColumnInfo.ToString, so they can be placed straight into SQL text and parameter
		/// names.
		/// </summary>
		private readonly Dictionary<string, ColumnInfo> columnsMap;
		/// <summary>
		/// Used in the WHERE clauses of UPDATE and DELETE, and by GetKey and the auto-increment
		/// search.
		/// </summary>
		private readonly List<ColumnInfo> keyColumns;

		protected DbSimpleQuery(DbContext context)
		{
			this.context = context;

			// ToDictionary throws if two mapped properties resolve to the same column name.
			this.columnsMap = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Where(p =>
				{
					// Only plain read/write scalar properties become columns, meaning value types
					// or strings. Reference-typed properties, read-only properties and properties
					// marked NotMapped are skipped.
					if (p.CanWrite && p.CanRead && (p.PropertyType.IsValueType || p.PropertyType == typeof(string)) && p.GetCustomAttribute<NotMappedAttribute>() == null)
						return true;
					return false;
				})
				.Select(p => new ColumnInfo(p)).ToDictionary(c => c.Name, c => c);

			// only use parimary key as key for DELETE, if exists
			this.keyColumns = columnsMap.Values.Where(c => c.HasKeyAttribute).ToList();
			// When no property carries a Key attribute, every mapped column acts as the key. A row
			// is then matched on all of its values.
			if (keyColumns.Count == 0)
				keyColumns = columnsMap.Values.ToList();
		}

		protected SQLiteConnection Connection => context.Connection;



		/// <summary>
		/// Disable automatic key generation, which is enabled by default in case of empty key
		/// </summary>
		public bool InhibitAutoIncrement { get; set; }





		/// <summary>
		/// Returns the first element of the query, or a default value if no element is found.
		/// </summary>
		public T FirstOrDefault(Expression<Func<T, bool>> predicate = null)
		{
			// Passes a limit of 1. GetItems adds LIMIT 1 to the SQL only when the predicate was
			// translated; otherwise it stops scanning after the first match.
			return GetItems(1, predicate).FirstOrDefault();
		}

		/// <summary>
		/// Returns the first element of the query, or a default value if no element is found.
		/// </summary>
		public async Task<T> FirstOrDefaultAsync(Expression<Func<T, bool>> predicate = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			return (await GetItemsAsync(cancellationToken, 1, predicate)).FirstOrDefault();
		}

		/// <summary>
		/// Returns the all rows of the table
		/// </summary>
		public List<T> ToList()
		{
			return GetItems();
		}

		/// <summary>
		/// Returns the all rows of the table
		/// </summary>
		public Task<List<T>> ToListAsync(CancellationToken cancellationToken = default(CancellationToken))
		{
			return GetItemsAsync(cancellationToken);
		}

		/// <summary>
		/// Returns the number of rows that match the specified selection criteria.
		/// </summary>
		public int Count(Expression<Func<T, bool>> predicate = null)
		{
			// A null predicate also returns true here with a null where clause, so the query
			// becomes a plain COUNT(*) over the whole table.
			if (TryGetWhereSql(predicate, out var where, out var whereValue))
			{
				var query = "SELECT COUNT(*) FROM " + TableName + where;
				using (var cmd = new SQLiteCommand(query, Connection))
				{
					if (where != null)
						cmd.Parameters.AddWithValue("@whereValue", whereValue);
					// The connection is opened just for this scalar query and closed in the
					// finally block, even if the query throws.
					Connection.Open();
					try
					{
						return Convert.ToInt32(cmd.ExecuteScalar());
					}
					finally
					{
						Connection.Close();
					}
				}
			}
			else
			{
				// An untranslatable predicate makes this branch read every row, run it through
				// OnItemLoaded, and count the matches in memory.
				return ToList().Where(predicate.Compile()).Count();
			}
		}

		/// <summary>
		/// Returns the number of rows that match the specified selection criteria.
		/// </summary>
		public async Task<int> CountAsync(Expression<Func<T, bool>> predicate = null, CancellationToken cancellationToken = default(CancellationToken))
		{
			if (TryGetWhereSql(predicate, out var where, out var whereValue))
			{
				var query = "SELECT COUNT(*) FROM " + TableName + where;
				using (var cmd = new SQLiteCommand(query, Connection))
				{
					if (where != null)
						cmd.Parameters.AddWithValue("@whereValue", whereValue);
					await context.Connection.OpenAsync();
					try
					{
						return Convert.ToInt32(await cmd.ExecuteScalarAsync(cancellationToken));
					}
					finally
					{
						context.Connection.Close();
					}
				}
			}
			else
			{
				// Cancellation is not passed through here, so the full-table load in this branch
				// ignores the token.
				return (await ToListAsync()).Where(predicate.Compile()).Count();
			}
		}

		/// <summary>
		/// Returns the elements that match the specified selection criteria.
		/// </summary>
		public Task<List<T>> WhereAsync(Expression<Func<T, bool>> predicate, CancellationToken cancellationToken = default(CancellationToken))
		{
			return GetItemsAsync(cancellationToken, -1, predicate);
		}



		private List<T> GetItems(int limit = -1, Expression<Func<T, bool>> predicate = null)
		{
			bool validPredicate = TryGetWhereSql(predicate, out var where, out var whereValue);
			var predicateFunc = predicate?.Compile();
			DataTable dt = new DataTable();
			using (var cmd = new SQLiteCommand(Connection))
			using (var da = new SQLiteDataAdapter(cmd))
			{
				var query = "SELECT * FROM " + TableName + where;
				// The row limit goes into the SQL only when the database does the filtering.
				// Otherwise all rows must be fetched and the limit is applied by the loop below.
				if (limit > 0 && validPredicate)
					query += string.Format(" LIMIT {0}", limit);
				cmd.CommandText = query;
				if (where != null)
					cmd.Parameters.AddWithValue("@whereValue", whereValue);
				// SQLiteDataAdapter.Fill opens the closed connection itself and closes it again
				// afterward, so no explicit Open/Close is needed here.
				da.Fill(dt);
			}

			var items = new List<T>(dt.Rows.Count);
			foreach (DataRow row in dt.Rows)
			{
				var item = Activator.CreateInstance<T>();
				// Only result columns whose names appear in columnsMap are copied. Properties with
				// no matching column keep the default value that Activator gave them.
				foreach (DataColumn column in dt.Columns)
					if (columnsMap.TryGetValue(column.ColumnName, out var columnInfo))
						columnInfo.SetValue(item, row[column]);
				// The short-circuit means predicateFunc is never called when it is null, because a
				// null predicate always leaves validPredicate true.
				if (validPredicate || predicateFunc(item))
				{
					var newItem = OnItemLoaded(item);
					if (newItem != null)
						items.Add(newItem);
					// With the default limit of -1 the count never equals it, so all rows are
					// returned.
					if (items.Count == limit)
						break;
				}
			}
			return items;
		}

		private async Task<List<T>> GetItemsAsync(CancellationToken cancellationToken = default(CancellationToken), int limit = -1, Expression<Func<T, bool>> predicate = null)
		{
			bool validPredicate = TryGetWhereSql(predicate, out var where, out var whereValue);
			var predicateFunc = predicate?.Compile();
			DataTable dt = new DataTable();
			using (var cmd = new SQLiteCommand(Connection))
			using (var da = new SQLiteDataAdapter(cmd))
			{
				var query = "SELECT * FROM " + TableName + where;
				if (limit > 0 && validPredicate)
					query += string.Format(" LIMIT {0}", limit);
				cmd.CommandText = query;
				if (where != null)
					cmd.Parameters.AddWithValue("@whereValue", whereValue);
				// Fill runs on a thread-pool thread. The token only stops it before it starts, and
				// then stops the row loop below at each row.
				await Task.Run(() => da.Fill(dt), cancellationToken);
			}

			var items = new List<T>(dt.Rows.Count);
			foreach (DataRow row in dt.Rows)
			{
				cancellationToken.ThrowIfCancellationRequested();
				var item = Activator.CreateInstance<T>();
				foreach (DataColumn column in dt.Columns)
					if (columnsMap.TryGetValue(column.ColumnName, out var columnInfo))
						columnInfo.SetValue(item, row[column]);
				if (validPredicate || predicateFunc(item))
				{
					var newItem = OnItemLoaded(item);
					if (newItem != null)
						items.Add(newItem);
					if (items.Count == limit)
						break;
				}
			}
			return items;
		}

		/// <summary>
		/// Called when item was loaded from database. It provides ability to modify the item or omit it.
		/// It also provides ability to construct result of polymorphic queries, when use SQL queries via Connection property.
		/// </summary>
		/// <param name="itemFromDatabase">The item that is being loaded from database. 
		/// Its inherited class can be instanciated and return, in case of polymorphic queries</param>
		protected virtual T OnItemLoaded(T itemFromDatabase)
		{
			return itemFromDatabase;
		}

		/// <summary>
		/// Called when item was appended to the table. In the case of auto increment keys,
		/// the id was already assigned.
		/// </summary>
		protected virtual void OnItemInserted(T item)
		{
		}

		/// <summary>
		/// Called when item was removed from the table.
		/// </summary>
		protected virtual void OnItemRemoved(T item)
		{
		}

		/// <summary>
		/// Called after item was modified
		/// </summary>
		protected virtual void OnItemModified(T item)
		{
		}

		protected void InsertRangeInternal(List<T> items)
		{
			if (items.Count == 0)
				return;
			// Every item is checked before the connection opens. The first failing value throws,
			// and nothing is written.
			Validate(items);

			ColumnInfo autoIncrementColumn = null;
			// A key column of type int or long becomes the auto-increment column if any item holds
			// 0 in it. Example: items with Id 0 and Id 5 make Id that column; the first row is
			// sent as NULL so SQLite assigns the id, and the second is inserted as 5.
			if (!InhibitAutoIncrement)
				foreach (var column in keyColumns)
					if (column.PropertyType == typeof(int) || column.PropertyType == typeof(long))
						if (items.Any(i => Convert.ToInt64(column.GetValue(i)) == 0))
						{
							// Two int/long key columns both holding zeros cannot both be
							// generated, so this case throws before any row is written.
							if (autoIncrementColumn == null)
								autoIncrementColumn = column;
							else
								throw new NotSupportedException(string.Format("'{0}' table has multiple auto increment key columns: '{1}, {2}', which is not supported",
									TableName, autoIncrementColumn, column));
						}

			Connection.Open();
			try
			{
				using (var transaction = Connection.BeginTransaction())
				{
					using var command = Connection.CreateCommand();
					var insertColumns = columnsMap.Values.ToList();
					command.CommandText =
						"INSERT INTO " + TableName + " ("
						+ string.Join(", ", insertColumns)
						+ ") VALUES ("
						+ string.Join(", ", insertColumns.Select(c => string.Format("@{0}", c)))
						+ ")";
					// A single set of parameter objects is bound once and reused; only their
					// values are overwritten for each item.
					var parameters = insertColumns.ToDictionary(c => c, c => command.Parameters.Add(string.Format("@{0}", c), c.DbType));
					var ids = new List<long>(items.Count);
					foreach (var item in items)
					{
						// an empty auto increment key is inserted as NULL, so SQLite generates it
						foreach (var columnInfo in insertColumns)
							parameters[columnInfo].Value = columnInfo == autoIncrementColumn && Convert.ToInt64(columnInfo.GetValue(item)) == 0 ? null : columnInfo.GetValue(item);

						command.ExecuteNonQuery();
						// LastInsertRowId is read right after each insert, so ids[i] lines up with
						// items[i].
						ids.Add(Connection.LastInsertRowId);
					}

					// An exception before this point disposes the transaction without a commit, so
					// no rows of the batch are kept and no ids are written back.
					transaction.Commit();


					// set auto increment ids of the items with an empty key
					if (autoIncrementColumn != null)
						for (int i = 0; i < items.Count; i++)
							if (Convert.ToInt64(autoIncrementColumn.GetValue(items[i])) == 0)
								autoIncrementColumn.SetValue(items[i], ids[i]);

					// Hooks run only after the commit and after the generated ids have been
					// assigned.
					items.ForEach(OnItemInserted);
				}
			}
			finally
			{
				Connection.Close();
			}
		}

		protected void UpdateRangeInternal(List<T> items)
		{
			if (items.Count == 0)
				return;
			Validate(items);

			Connection.Open();
			try
			{
				using (var transaction = Connection.BeginTransaction())
				{
					using var command = Connection.CreateCommand();
					var allColumns = columnsMap.Values.ToList();
					// The SET clause lists the non-key columns, and the WHERE clause matches the
					// key columns.
					var valueColumns = allColumns.Except(keyColumns).ToList();
					command.CommandText =
						"UPDATE " + TableName + " SET "
						+ string.Join(", ", valueColumns.Select(c => string.Format("{0} = @{1}", c, c)))
						+ " WHERE "
						+ string.Join(" AND ", keyColumns.Select(c => string.Format("{0} = @{1}", c, c)));
					// Parameters are created for all columns, because both the SET and the WHERE
					// parts refer to them by the same @Name.
					var parameters = allColumns.ToDictionary(c => c, c => command.Parameters.Add(string.Format("@{0}", c), c.DbType));
					foreach (var item in items)
					{
						foreach (var columnInfo in allColumns)
							parameters[columnInfo].Value = columnInfo.GetValue(item);

						// The number of affected rows is not checked, so an item whose key matches
						// no row is skipped silently. OnItemModified is still called for it.
						command.ExecuteNonQuery();
					}

					transaction.Commit();

					items.ForEach(OnItemModified);
				}
			}
			finally
			{
				Connection.Close();
			}
		}

		/// <summary>
		/// Checks each column of each item with ColumnInfo.Validate and throws
		/// DbEntityValidationException with the first failure message.
		/// </summary>
		private void Validate(List<T> items)
		{
			foreach (var item in items)
				foreach (var column in columnsMap.Values)
					if (!column.Validate(item, out var message))
						throw new DbEntityValidationException(message);
		}

		/// <summary>
		/// Deletes each item by its key values in one transaction. Items are not validated, and the
		/// hook runs for every item whether or not a row was deleted.
		/// </summary>
		protected void RemoveRangeInternal(List<T> items)
		{
			if (items.Count == 0)
				return;

			Connection.Open();
			try
			{
				using (var transaction = Connection.BeginTransaction())
				{
					using var command = Connection.CreateCommand();
					command.CommandText =
						"DELETE FROM " + TableName + " WHERE "
						+ string.Join(" AND ", keyColumns.Select(c => string.Format("{0} = @{1}", c, c)));
					var parameters = keyColumns.ToDictionary(c => c, c => command.Parameters.Add(string.Format("@{0}", c), c.DbType));
					foreach (var item in items)
					{
						foreach (var columnInfo in keyColumns)
							parameters[columnInfo].Value = columnInfo.GetValue(item);

						command.ExecuteNonQuery();
					}

					transaction.Commit();

					items.ForEach(OnItemRemoved);
				}
			}
			finally
			{
				Connection.Close();
			}
		}

		private bool TryGetWhereSql(Expression<Func<T, bool>> predicate, out string whereSql, out object whereValue)
		{
			whereSql = null;
			whereValue = null;
			if (predicate == null)
				return true;

			// Only the form x => x.Prop == someVariable.Member is translated, because the right
			// side must be a member access. A literal such as x.Id == 5 falls back to in-memory
			// filtering. Also, the left member is looked up by property name against column-name
			// keys, so a renamed column falls back too.
			if (predicate.Body is BinaryExpression binaryPredicate
				&& binaryPredicate.NodeType == ExpressionType.Equal
				&& binaryPredicate.Left is MemberExpression left
				&& binaryPredicate.Right is MemberExpression right
				&& columnsMap.TryGetValue(left.Member.Name, out var column))
			{
				// The right side is evaluated now and bound as the single @whereValue parameter,
				// so its value is fixed when the query is built.
				whereValue = GetValue(right);
				whereSql = string.Format(" WHERE {0} = @whereValue", column);
				return true;
			}

			Console.WriteLine("Performance issue: the predicate is executed on local list not on sqlite database");
			return false;
		}

		private static object GetValue(MemberExpression member)
		{
			// Boxing to object lets one Func<object> read a member of any type. It is compiled
			// again on each call.
			var objectMember = Expression.Convert(member, typeof(object));
			var getterLambda = Expression.Lambda<Func<object>>(objectMember);
			var getter = getterLambda.Compile();
			return getter();
		}


		/// <summary>
		/// Returns the single key value itself, or a Tuple for 2 to 4 key columns, which gives
		/// value equality when used as a dictionary key. It throws for zero or more than four key
		/// columns.
		/// </summary>
		protected object GetKey(T item)
		{
			switch (keyColumns.Count)
			{
				case 1: return keyColumns[0].GetValue(item);
				case 2: return new Tuple<object, object>(keyColumns[0].GetValue(item), keyColumns[1].GetValue(item));
				case 3: return new Tuple<object, object, object>(keyColumns[0].GetValue(item), keyColumns[1].GetValue(item), keyColumns[2].GetValue(item));
				case 4: return new Tuple<object, object, object, object>(keyColumns[0].GetValue(item), keyColumns[1].GetValue(item), keyColumns[2].GetValue(item), keyColumns[3].GetValue(item));
				default: throw new NotSupportedException("Only 4 primary keys are supported");
			}
		}

		private class ColumnInfo
		{
			private readonly PropertyInfo propertyInfo;

			public ColumnInfo(PropertyInfo propertyInfo)
			{
				this.propertyInfo = propertyInfo;
				Name = DbHelper.GetColumnName(propertyInfo);
				PropertyType = propertyInfo.PropertyType;
				DbType = DbHelper.GetDbType(propertyInfo);
				HasKeyAttribute = propertyInfo.GetCustomAttribute<KeyAttribute>() != null;
				IsRequired = propertyInfo.GetCustomAttribute<RequiredAttribute>() != null;
				// With no StringLength attribute the limit is int.MaxValue, so the length check
				// can never fail.
				StringLength = propertyInfo.GetCustomAttribute<StringLengthAttribute>()?.MaximumLength ?? int.MaxValue;
			}

			public string Name { get; }
			public Type PropertyType { get; }
			public DbType DbType { get; }
			public bool IsRequired { get; }
			public bool HasKeyAttribute { get; }
			public int StringLength { get; }
			public object GetValue(T item) => propertyInfo.GetValue(item);
			public void SetValue(T item, object value) => DbHelper.SafeSetValue(propertyInfo, item, value);

			public bool Validate(T item, out string message)
			{
				message = null;
				var value = GetValue(item);
				// Only a null value fails the Required check, so a value-type property never fails
				// it.
				if (IsRequired && value == null)
					message = "The " + Name + " value cannot be null";
				if (PropertyType == typeof(string))
				{
					// A null string yields a null length, and that comparison is false, so a null
					// string never fails the length check.
					if ((value as string)?.Length > StringLength)
						message = string.Format("The length of the {0} string value cannot exceed {1}", Name, StringLength);
				}
				return message == null;
			}

			public override string ToString() => Name;
		}
	}
}
