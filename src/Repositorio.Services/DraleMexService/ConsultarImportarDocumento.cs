using System;
using System.Collections.Generic;
using Repositorio.DAL.Contexto;
using Repositorio.Entidades.DraleMexService.VBLOG;
using Repositorio.Entidades.Repositorios;
using Repositorio.Services.Maintenance;

namespace Repositorio.Services.DraleMexService
{
    public partial class ConsultarImportarDocumento
    {
        private void ThreadMULTICTE(int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            throw new NotImplementedException("issue 7");
        }

        private void ThreadIntegracaoVBLOG(int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            throw new NotImplementedException("issue 7");
        }

        private void ThreadIntegracaoMedSegSenior(int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            throw new NotImplementedException("issue 7");
        }

        private void ThreadIntegracaoCYVELOR()
        {
            throw new NotImplementedException("issue 7");
        }

        private string BuscarIDSessao(filial pFilial, integracaoxmlemitidoterceiro_xml pIntegxmlemitxml, Transacao pTransacao, LogIncluir plog)
        {
            throw new NotImplementedException("issue 7");
        }

        private void ImportarDocumentoEletronicoEmitidoZALVETRA_Embarcador(string pNumeroDocumento, string pDataConsulta, integracaoxmlemitidoterceiro_xml pIntegxmlemitxml, filial pFilial, Transacao pTransacao, LogIncluir plog)
        {
            throw new NotImplementedException("issue 7");
        }

        private integracaoxmlemitidoterceiro_documento BuscarConfigImportacao(int pTipoDocumento, int pGrupo, int pEmpresa, int pFilial, xmldocumentoeletronico pXmlDocumento, Transacao pTransacao, LogIncluir plog)
        {
            throw new NotImplementedException("issue 7");
        }

        private void GravaLogImportacaoDocumento(Transacao pTransacao, bool pErro, int pTipoDocumento, LogIncluir plog, string pMensagem, int? pGrupo, int? pEmpresa, int? pFilial, int? pUnidade, int? pDiferenciadornumero, int? pSerie, int? pNumero, string pChaveAcesso)
        {
            throw new NotImplementedException("issue 7");
        }

        private void CancelarDocumentoImportado(Transacao pTransacao, LogIncluir plog, int pTipoDocumento, DateTime pDtInclusaoFiltro)
        {
            throw new NotImplementedException("issue 7");
        }

        private RetornoWebApiVBLOG ConsumirWebApiVBLOG(string pUrl, string pXml, LogIncluir plog)
        {
            throw new NotImplementedException("issue 7");
        }

        private void GravarRetornoVblog(Transacao pTransacao, LogIncluir plog, int pTipo, string pXmlEnvio, string pXmlRetorno)
        {
            throw new NotImplementedException("issue 7");
        }

        private void DownloadNFeCTe(xmldocumentoeletronico pXmlDocumento, Transacao pTransacao, LogIncluir plog)
        {
            throw new NotImplementedException("issue 7");
        }

        private void UploadCTeSubcontratacao(List<LstUploadCTe> pUploadCTe, Transacao pTransacao, LogIncluir plog)
        {
            throw new NotImplementedException("issue 7");
        }
    }
}
