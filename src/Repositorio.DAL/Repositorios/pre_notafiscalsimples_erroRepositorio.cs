/*
 * Writes and deletes rows of pre_notafiscalsimples_erro for one note. insereErro builds a single
 * error row, taking its id from the pre_notafiscalsimples_erro_seq sequence through NextVal, then
 * calls Adicionar and SaveAll in that order. excluiErro removes a note's rows with one
 * parameterised DELETE through oContexto.ExecutarComando.
 */
using System;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.DAL.Repositorios.Base;
using Repositorio.Entidades.Repositorios;
using Ctx = Repositorio.DAL.Contexto.Contexto;

namespace Repositorio.DAL.Repositorios
{
    public class pre_notafiscalsimples_erroRepositorio : RepositorioBase<pre_notafiscalsimples_erro>
    {
        public pre_notafiscalsimples_erroRepositorio(Ctx pContexto) : base(pContexto)
        {
        }

        public pre_notafiscalsimples_erroRepositorio(ProcedureLog pProcedureLog) : base(pProcedureLog)
        {
        }

        /// <summary>Registra um erro da pré-nota.</summary>
        public void insereErro(string pMensagem, int pIdNota, int pTipo, int pCodigo)
        {
            // The id is drawn before the row is added, so each call takes a new sequence value
            // even when several errors are logged for the same note.
            Adicionar(new pre_notafiscalsimples_erro { id = NextVal("pre_notafiscalsimples_erro_seq"), idnota = pIdNota, tipo = pTipo, codigo = pCodigo, mensagem = pMensagem });
            SaveAll();
        }

        /// <summary>Apaga os erros registrados da pré-nota.</summary>
        public void excluiErro(long pIdNota)
        {
            // Every error row of the note goes in one statement; if no row has that idnota,
            // nothing is removed.
            oContexto.ExecutarComando("DELETE FROM pre_notafiscalsimples_erro WHERE idnota = @idnota", new NpgsqlParameter("idnota", pIdNota));
        }
    }
}
