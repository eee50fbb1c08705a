using System;
using System.Collections.Generic;
using System.Linq;
using Repositorio.DAL.Contexto;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Funcoes
{
    /// <summary>
    /// Base dos invólucros das funções do banco: executa SELECT * FROM nome(argumentos) e liga as colunas
    /// do resultado às propriedades de mesmo nome da classe de retorno.
    /// </summary>
    public class FuncaoBase<T> : IDisposable where T : new()
    {
        protected readonly Ctx oContexto;

        public FuncaoBase(Ctx pContexto)
        {
            oContexto = pContexto;
        }

        /// <summary>Os argumentos já vêm como literais SQL ("NULL", "'texto'", "10").</summary>
        public List<T> ExecuteProc(string pNomeFuncao, params string[] pArgumentos)
        {
            return ExecuteProc<T>(pNomeFuncao, pArgumentos);
        }

        public List<TR> ExecuteProc<TR>(string pNomeFuncao, params string[] pArgumentos) where TR : new()
        {
            string sql = "SELECT * FROM " + pNomeFuncao + "(" + String.Join(", ", pArgumentos.Select(a => String.IsNullOrEmpty(a) ? "NULL" : a)) + ")";
            return oContexto.Executar(sql, c => { using (var r = c.ExecuteReader()) { return Mapeador.Ler<TR>(r); } });
        }

        /// <summary>Chama a função com valores tipados.</summary>
        protected List<T> Chamar(string pNomeFuncao, params object[] pValores)
        {
            return ExecuteProc(pNomeFuncao, (pValores ?? new object[] { null }).Select(Mapeador.Literal).ToArray());
        }

        public void Dispose()
        {
        }
    }
}
