/*
 * Generic table access for entity T. Reads run at once through the context and are mapped by
 * Mapeador. Adicionar, Atualizar and Excluir only queue parameterized statements, which SaveAll
 * runs in the order they were queued. The table name, columns and key are read from T once per
 * closed type and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Npgsql;
using Repositorio.DAL.Contexto;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios.Base
{
    /// <summary>
    /// Repositório genérico: a tabela tem o nome da classe da entidade e as colunas o nome das propriedades.
    /// Adicionar/Atualizar/Excluir preparam os comandos; SaveAll os grava, na transação aberta se houver uma.
    /// </summary>
    public class RepositorioBase<T> : IDisposable where T : class, new()
    {
        protected readonly Ctx oContexto;
        /// <summary>
        /// True only when the repository created its context, so Dispose never closes a context
        /// lent by the caller.
        /// </summary>
        private readonly bool bContextoProprio;
        /// <summary>
        /// Commands waiting for SaveAll, each an SQL text with its parameters; nothing reaches the
        /// database before then.
        /// </summary>
        private readonly List<KeyValuePair<string, NpgsqlParameter[]>> lPendentes = new List<KeyValuePair<string, NpgsqlParameter[]>>();

        /// <summary>
        /// The class name is used unquoted, so PostgreSQL folds it to lower case; for example,
        /// Cliente reads table cliente.
        /// </summary>
        protected static readonly string cTabela = typeof(T).Name;
        protected static readonly PropertyInfo[] aColunas = Mapeador.Colunas(typeof(T));
        protected static readonly PropertyInfo[] aChave = Mapeador.Chave(typeof(T));

        public RepositorioBase(Ctx pContexto)
        {
            oContexto = pContexto;
        }

        public RepositorioBase(ProcedureLog pProcedureLog)
        {
            oContexto = new Ctx(pProcedureLog);
            bContextoProprio = true;
        }

        public Ctx getContext()
        {
            return oContexto;
        }

        /// <summary>Consulta que devolve linhas da entidade.</summary>
        protected List<T> Consultar(string pSql, params NpgsqlParameter[] pParametros)
        {
            return Consultar<T>(pSql, pParametros);
        }

        protected List<TR> Consultar<TR>(string pSql, params NpgsqlParameter[] pParametros) where TR : new()
        {
            // The reader is disposed inside the callback, before the mapped list is returned.
            return oContexto.Executar(pSql, c => { using (var r = c.ExecuteReader()) { return Mapeador.Ler<TR>(r); } }, pParametros);
        }

        protected object Escalar(string pSql, params NpgsqlParameter[] pParametros)
        {
            return oContexto.Executar(pSql, c => c.ExecuteScalar(), pParametros);
        }

        public IEnumerable<T> GetAll()
        {
            return Consultar("SELECT * FROM " + cTabela);
        }

        public IEnumerable<T> Get(Func<T, bool> pFiltro)
        {
            // The whole table is read and the filter runs in memory.
            return Consultar("SELECT * FROM " + cTabela).Where(pFiltro).ToList();
        }

        public T Find(params object[] pChave)
        {
            if (pChave.Length != aChave.Length)
            {
                throw new ArgumentException(String.Format("A chave de {0} tem {1} campos, foram informados {2}.", cTabela, aChave.Length, pChave.Length));
            }
            // Values bind to key columns by position. With key (grupo order 0, empresa order 1),
            // Find(1, 2) gives "grupo = @k0 AND empresa = @k1". A null becomes "= NULL", which SQL
            // never matches, so the result is null.
            var parametros = aChave.Select((p, i) => new NpgsqlParameter("k" + i, pChave[i] ?? DBNull.Value)).ToArray();
            string filtro = String.Join(" AND ", aChave.Select((p, i) => p.Name + " = @k" + i));
            return Consultar("SELECT * FROM " + cTabela + " WHERE " + filtro, parametros).FirstOrDefault();
        }

        private NpgsqlParameter Parametro(PropertyInfo pPropriedade, T pEntidade, string pNome)
        {
            object valor = pPropriedade.GetValue(pEntidade);
            if (valor != null && valor.GetType().IsEnum)
            {
                // Enums are stored as their int value, which Converter turns back into the enum
                // when reading.
                valor = Convert.ToInt32(valor);
            }
            return new NpgsqlParameter(pNome, valor ?? DBNull.Value);
        }

        private string FiltroChave(T pEntidade, List<NpgsqlParameter> pParametros)
        {
            if (aChave.Length == 0)
            {
                // Throwing here keeps UPDATE and DELETE from ever being queued without a WHERE
                // clause.
                throw new InvalidOperationException("A entidade " + cTabela + " não declara chave.");
            }
            return String.Join(" AND ", aChave.Select((p, i) =>
            {
                pParametros.Add(Parametro(p, pEntidade, "k" + i));
                return p.Name + " = @k" + i;
            }));
        }

        public void Adicionar(T pEntidade)
        {
            // Null properties are left out so the column takes its database default, while
            // non-nullable value types are always sent. For example, id null and nome "A" give
            // INSERT INTO T (nome) VALUES (@v0).
            var colunas = aColunas.Where(p => p.GetValue(pEntidade) != null).ToArray();
            var parametros = colunas.Select((p, i) => Parametro(p, pEntidade, "v" + i)).ToArray();
            lPendentes.Add(new KeyValuePair<string, NpgsqlParameter[]>(
                "INSERT INTO " + cTabela + " (" + String.Join(", ", colunas.Select(p => p.Name)) + ") VALUES (" + String.Join(", ", colunas.Select((p, i) => "@v" + i)) + ")",
                parametros));
        }

        /// <summary>Atualiza os campos informados; sem campos, todas as colunas que não são chave.</summary>
        public void Atualizar(T pEntidade, params string[] pCampos)
        {
            // Names must match property names exactly, case included. An unknown name throws
            // before anything is queued.
            var colunas = (pCampos == null || pCampos.Length == 0)
                ? aColunas.Where(p => !aChave.Contains(p)).ToArray()
                : pCampos.Select(c => aColunas.FirstOrDefault(p => p.Name == c) ?? throw new ArgumentException("Coluna " + c + " não existe em " + cTabela)).ToArray();
            // Values use v-prefixed names and key values k-prefixed ones, so both share one list
            // without clashing. For example, Atualizar(e, "status") gives UPDATE T SET status =
            // @v0 WHERE id = @k0.
            var parametros = colunas.Select((p, i) => Parametro(p, pEntidade, "v" + i)).ToList();
            string filtro = FiltroChave(pEntidade, parametros);
            lPendentes.Add(new KeyValuePair<string, NpgsqlParameter[]>(
                "UPDATE " + cTabela + " SET " + String.Join(", ", colunas.Select((p, i) => p.Name + " = @v" + i)) + " WHERE " + filtro,
                parametros.ToArray()));
        }

        public void Excluir(T pEntidade)
        {
            var parametros = new List<NpgsqlParameter>();
            string filtro = FiltroChave(pEntidade, parametros);
            lPendentes.Add(new KeyValuePair<string, NpgsqlParameter[]>("DELETE FROM " + cTabela + " WHERE " + filtro, parametros.ToArray()));
        }

        public void Excluir(Func<T, bool> pFiltro)
        {
            // Each matching row queues its own DELETE by key, and nothing is removed until
            // SaveAll.
            foreach (T item in Get(pFiltro))
            {
                Excluir(item);
            }
        }

        /// <summary>Grava o que foi preparado; devolve o número de linhas afetadas.</summary>
        public int SaveAll()
        {
            int linhas = 0;
            // The queue is emptied before running. If a command throws, the commands after it are
            // dropped and are not retried on the next SaveAll.
            var pendentes = lPendentes.ToList();
            lPendentes.Clear();
            foreach (var comando in pendentes)
            {
                linhas += oContexto.ExecutarComando(comando.Key, comando.Value);
            }
            return linhas;
        }

        public long NextVal(string pSequencia)
        {
            return Convert.ToInt64(Escalar("SELECT nextval(@s)", new NpgsqlParameter("s", pSequencia)));
        }

        /// <summary>Próximo número da tabela informada, pela fnc_sequence.</summary>
        public long Sequence(string pTabela, string pEsquema)
        {
            // The schema comes first despite the parameter order. For example, Sequence("cliente",
            // "public") sends public.cliente, with zeros for grupo, empresa and filial.
            return Convert.ToInt64(Escalar("SELECT sequencia FROM fnc_sequence(@t, 0, 0, 0)", new NpgsqlParameter("t", pEsquema + "." + pTabela)));
        }

        public void Dispose()
        {
            if (bContextoProprio)
            {
                oContexto.Dispose();
            }
        }
    }
}
