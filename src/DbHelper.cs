/*
 * Maps classes and properties to tables, columns and parameter types for DbSimpleQuery.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Reflection;

namespace MediaManager.EF
{
    public static class DbHelper
    {
        private static readonly Dictionary<Type, DbType> dbTypes = new Dictionary<Type, DbType>
        {
            { typeof(string), DbType.String },
            { typeof(int), DbType.Int32 },
            { typeof(long), DbType.Int64 },
            { typeof(bool), DbType.Boolean },
            { typeof(double), DbType.Double },
            { typeof(Guid), DbType.Guid },
        };

        /// <summary>
        /// The [Table] name, else the class name + "s".
        /// </summary>
        public static string GetTableName<T>()
        {
            return typeof(T).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(T).Name + "s";
        }

        /// <summary>
        /// The [Column] name, else the property's name.
        /// </summary>
        public static string GetColumnName(PropertyInfo property)
        {
            return property.GetCustomAttribute<ColumnAttribute>()?.Name ?? property.Name;
        }

        /// <summary>
        /// The DbType of the property's type; enums and nullables by their underlying type.
        /// </summary>
        public static DbType GetDbType(PropertyInfo property)
        {
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return dbTypes[type.IsEnum ? Enum.GetUnderlyingType(type) : type];
        }

        /// <summary>
        /// Sets a value read from SQLite: DBNull as null (the default of a value type), anything else
        /// converted to the property's type.
        /// </summary>
        public static void SafeSetValue(PropertyInfo property, object item, object value)
        {
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value == null || value is DBNull)
                value = null;
            else if (type.IsEnum)
                value = Enum.ToObject(type, value);
            else if (!type.IsInstanceOfType(value))
                value = Convert.ChangeType(value, type);
            property.SetValue(item, value);
        }
    }
}
