using System;
using System.Collections.Generic;
using System.IO;
using Repositorio.Entidades.Repositorios;

namespace Repositorio.Services.PelvivioImportEdi
{
    /// <summary>
    /// Condutor da importação EDI: para cada agenda (ediprogramacao) do tipo de importação, cada arquivo da pasta de origem passa por
    /// executeImport; OnComplete registra o log, o intercâmbio processado e move o arquivo; depois executeProcessing.
    /// </summary>
    public abstract class IImport
    {
        public abstract IList<EdiProgramacao_Log> executeImport(FileInfo file, ediprogramacao agenda);

        public abstract void executeProcessing(ediprogramacao ediProgramacao);

        protected void OnComplete(FileInfo file, ediprogramacao agenda, IList<EdiProgramacao_Log> logs)
        {
            throw new NotImplementedException("issue 10");
        }

        public void Importar()
        {
            throw new NotImplementedException("issue 10");
        }
    }
}
