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

-- issue 8: DocumentoEletronico
-- Mensagem de retorno da administradora de PEF seguida da explicação do código (pef_mensagemauxiliar), quando houver.
CREATE OR REPLACE FUNCTION fnc_pef_mensagemauxiliar(padministradorapef integer, pcodigomensagem varchar, pmensagem text)
RETURNS TABLE (mensagem text) AS $$
BEGIN
    RETURN QUERY
    SELECT concat_ws(E'\n', pmensagem, (SELECT a.mensagemauxiliar FROM pef_mensagemauxiliar a
                                        WHERE a.administradorapef = padministradorapef AND a.codigomensagem = pcodigomensagem));
END;
$$ LANGUAGE plpgsql;
