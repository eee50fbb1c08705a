using System;
using System.Collections.Generic;
using System.IO;
using Repositorio.Entidades.Repositorios;

namespace Repositorio.Entidades.Types.PelvivioImportaNotaFiscalSimples
{
    /// <summary>Leitor de um arquivo EDI de abastecimento/pedágio (CTF) do código EDI da agenda.</summary>
    public abstract class Edi
    {
        /// <summary>Identificação do intercâmbio do arquivo (a que fica registrada em ediprocessado).</summary>
        public virtual string retornoIdentificacaoIntercambio(StreamReader pArquivo)
        {
            throw new NotImplementedException("issue 10");
        }

        /// <summary>Uma pré-nota por linha de abastecimento/pedágio do arquivo.</summary>
        public virtual IEnumerable<pre_notafiscalsimples> trataArquivo(StreamReader pArquivo)
        {
            throw new NotImplementedException("issue 10");
        }
    }

    public class edi2000 : Edi
    {
    }

    public class edi2010 : Edi
    {
    }
}
