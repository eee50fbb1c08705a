/*
 * Maps database rows to entity classes and values to SQL text by reflection. Colunas picks the
 * properties that count as columns, and Chave orders the key among them. Ler builds one object per
 * reader row and runs each value through Converter. Literal writes a value as SQL text for calls
 * built as strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Repositorio.DAL.Contexto
{
    /// <summary>Liga as linhas do banco às classes: nome da coluna = nome da propriedade.</summary>
    public static class Mapeador
    {
        /// <summary>
        /// Nullable types are judged by their underlying type, so int? counts like int. Types
        /// outside this list, such as DateTimeOffset or a nested class, are never mapped as
        /// columns.
        /// </summary>
        public static bool TipoSimples(Type pTipo)
        {
            Type t = Nullable.GetUnderlyingType(pTipo) ?? pTipo;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(TimeSpan) || t == typeof(byte[]) || t == typeof(Guid);
        }

        public static PropertyInfo[] Colunas(Type pTipo)
        {
            // A property is a column only if it is public, instance, readable and writable, of a
            // simple type and without [NotMapped].
            return pTipo.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && TipoSimples(p.PropertyType) && p.GetCustomAttribute<NotMappedAttribute>() == null).ToArray();
        }

        /// <summary>Chave declarada na entidade ([Key] com [Column(Order)]), na ordem em que os chamadores a passam ao Find.</summary>
        public static PropertyInfo[] Chave(Type pTipo)
        {
            // A [Key] without [Column] sorts as order 0. OrderBy is stable, so equal orders keep
            // the order GetProperties returned.
            return Colunas(pTipo).Where(p => p.GetCustomAttribute<KeyAttribute>() != null)
                .OrderBy(p => { var c = p.GetCustomAttribute<ColumnAttribute>(); return c == null ? 0 : c.Order; }).ToArray();
        }

        public static object Converter(object pValor, Type pTipo)
        {
            // Null and DBNull both give null, which Ler then skips for non-nullable value-type
            // properties, leaving their default.
            if (pValor == null || pValor == DBNull.Value)
            {
                return null;
            }
            Type t = Nullable.GetUnderlyingType(pTipo) ?? pTipo;
            if (t.IsInstanceOfType(pValor))
            {
                return pValor;
            }
            if (t.IsEnum)
            {
                return Enum.ToObject(t, Convert.ToInt64(pValor, CultureInfo.InvariantCulture));
            }
            if (t == typeof(bool) && pValor is string)
            {
                string s = ((string)pValor).Trim();
                // Any other text, such as "0" or "N", yields false; " s " trims to "s" and yields
                // true.
                return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s.Equals("S", StringComparison.OrdinalIgnoreCase);
            }
            if (t == typeof(DateTime) && pValor is TimeSpan)
            {
                // A time of 08:30 becomes 0001-01-01 08:30.
                return DateTime.MinValue.Add((TimeSpan)pValor);
            }
            if (t == typeof(TimeSpan) && pValor is DateTime)
            {
                return ((DateTime)pValor).TimeOfDay;
            }
            if (t == typeof(string))
            {
                return Convert.ToString(pValor, CultureInfo.InvariantCulture);
            }
            // Other pairs go through ChangeType, which throws on text that doesn't parse and
            // rounds to even, e.g. decimal 2.5 into int gives 2.
            return Convert.ChangeType(pValor, t, CultureInfo.InvariantCulture);
        }

        public static List<T> Ler<T>(IDataReader pLeitor) where T : new()
        {
            // Columns are matched ignoring case, so two properties whose names differ only by case
            // make ToDictionary throw ArgumentException.
            var propriedades = Colunas(typeof(T)).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            var lista = new List<T>();
            while (pLeitor.Read())
            {
                T item = new T();
                for (int i = 0; i < pLeitor.FieldCount; i++)
                {
                    PropertyInfo p;
                    if (propriedades.TryGetValue(pLeitor.GetName(i), out p))
                    {
                        object valor = Converter(pLeitor.GetValue(i), p.PropertyType);
                        // A null is stored only where the property can hold it. If the reader
                        // repeats a column name, the later column wins.
                        if (valor != null || Nullable.GetUnderlyingType(p.PropertyType) != null || !p.PropertyType.IsValueType)
                        {
                            p.SetValue(item, valor);
                        }
                    }
                }
                lista.Add(item);
            }
            return lista;
        }

        /// <summary>Valor em forma de literal SQL, para as chamadas de função por texto.</summary>
        public static string Literal(object pValor)
        {
            if (pValor == null)
            {
                return "NULL";
            }
            if (pValor is string)
            {
                // Single quotes are doubled, e.g. O'Brien becomes 'O''Brien'.
                return "'" + ((string)pValor).Replace("'", "''") + "'";
            }
            if (pValor is bool)
            {
                return (bool)pValor ? "true" : "false";
            }
            if (pValor is DateTime)
            {
                // Milliseconds are kept and no time zone is written.
                return "'" + ((DateTime)pValor).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            }
            if (pValor is Enum)
            {
                return Convert.ToInt64(pValor).ToString(CultureInfo.InvariantCulture);
            }
            // Invariant culture keeps a decimal point, so 1.5 is written 1.5 and not 1,5.
            return Convert.ToString(pValor, CultureInfo.InvariantCulture);
        }
    }
}
