-- Funções do banco chamadas pelos serviços (Repositorio.DAL.Funcoes).

-- Registra a última execução do serviço (hora informada, ou agora).
CREATE OR REPLACE FUNCTION fnc_gerenciamentoservico_atualizarultimaexecucao(pcodigoservico bigint, pdataexecucao timestamp)
RETURNS TABLE (retorno boolean) AS $$
BEGIN
    INSERT INTO gerenciamentoservico (codigoservico, dtultimaexecucao)
    VALUES (pcodigoservico, coalesce(pdataexecucao, now()))
    ON CONFLICT (codigoservico) DO UPDATE SET dtultimaexecucao = excluded.dtultimaexecucao;
    RETURN QUERY SELECT true;
END;
$$ LANGUAGE plpgsql;

-- Próximo número da tabela para o grupo/empresa/filial.
CREATE OR REPLACE FUNCTION fnc_sequence(ptabela varchar, pgrupo integer, pempresa integer, pfilial integer)
RETURNS TABLE (sequencia bigint) AS $$
BEGIN
    RETURN QUERY
    INSERT INTO controlesequencia AS c (tabela, grupo, empresa, filial, ultimasequencia)
    VALUES (ptabela, coalesce(pgrupo, 0), coalesce(pempresa, 0), coalesce(pfilial, 0), 1)
    ON CONFLICT (tabela, grupo, empresa, filial) DO UPDATE SET ultimasequencia = c.ultimasequencia + 1
    RETURNING c.ultimasequencia;
END;
$$ LANGUAGE plpgsql;

-- issue 6: XmlDistribuicao
-- XML do documento eletrônico guardado em xmldocumentoeletronico (a tabela em que o XML importado ou baixado é gravado).
-- ptipo 1: o XML de autorização como foi gravado (o processado, com o protocolo: pformato 'PROC' ou nenhum dá o mesmo).
-- ptipo 2: o XML do evento de cancelamento, montado com o cancelamento gravado no documento (dtcancelamento,
-- numeroprotocolocancelamento, motivocancelamento); o documento tem um só cancelamento, psequenciaevento não escolhe outro.
-- Sem XML gravado (ou, no tipo 2, documento não cancelado): nenhuma linha.
CREATE OR REPLACE FUNCTION fnc_documentoeletronico_exportarxml(ptipodocumento integer, pchaveacesso varchar, ptipo integer,
    psequenciaevento bigint DEFAULT NULL, pformato varchar DEFAULT NULL)
RETURNS TABLE (conteudoxml text) AS $$
DECLARE
    vmodelo varchar := CASE ptipodocumento WHEN 6 THEN 'CTe' WHEN 142 THEN 'MDFe' ELSE 'NFe' END;
BEGIN
    IF ptipo = 1 THEN
        RETURN QUERY
        SELECT x.conteudoxml FROM xmldocumentoeletronico x
        WHERE x.tipodocumento = ptipodocumento AND x.chaveacesso = pchaveacesso AND x.conteudoxml IS NOT NULL
        ORDER BY x.dtinc DESC LIMIT 1;
    ELSIF ptipo = 2 THEN
        RETURN QUERY
        SELECT '<procEvento' || vmodelo || ' xmlns="http://www.portalfiscal.inf.br/' || lower(vmodelo) || '" versao="3.00"><evento' || vmodelo
            || '><infEvento><ch' || vmodelo || '>' || x.chaveacesso || '</ch' || vmodelo || '>'
            || xmlforest('110111' AS "tpEvento", to_char(x.dtcancelamento, 'YYYY-MM-DD"T"HH24:MI:SS') AS "dhEvento")::text
            || xmlelement(name "detEvento", xmlforest('Cancelamento' AS "descEvento", x.numeroprotocolocancelamento AS "nProt", x.motivocancelamento AS "xJust"))::text
            || '</infEvento></evento' || vmodelo || '></procEvento' || vmodelo || '>'
        FROM xmldocumentoeletronico x
        WHERE x.tipodocumento = ptipodocumento AND x.chaveacesso = pchaveacesso AND x.dtcancelamento IS NOT NULL
        ORDER BY x.dtinc DESC LIMIT 1;
    END IF;
END;
$$ LANGUAGE plpgsql;
