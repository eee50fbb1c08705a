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

-- issue 4: CleanService

-- Condição extra do agendamento de limpeza: as linhas de agendamentodelecaoregistro_condicao, em ordem de item,
-- como "campo operador 'valor'" unidas por AND; vazia quando não há nenhuma. Retorno false com a mensagem quando
-- o agendamento não existe, a tabela não existe, a tabela não tem o campo ou o operador não é aceito.
CREATE OR REPLACE FUNCTION fnc_agendamentodelecaoregistro_montarcondicao(psequencia bigint)
RETURNS TABLE (retorno boolean, mensagem text, condicao text) AS $$
DECLARE
    vtabela varchar;
    vcondicao text := '';
    c record;
BEGIN
    SELECT a.nometabela INTO vtabela FROM agendamentodelecaoregistro a WHERE a.sequencia = psequencia;
    IF NOT FOUND THEN
        RETURN QUERY SELECT false, format('Agendamento %s não encontrado', psequencia), NULL::text;
        RETURN;
    END IF;
    FOR c IN SELECT x.item, x.campo, upper(trim(x.operador)) AS operador, x.valor
             FROM agendamentodelecaoregistro_condicao x WHERE x.sequencia = psequencia ORDER BY x.item LOOP
        IF to_regclass(vtabela) IS NULL THEN
            RETURN QUERY SELECT false, format('A tabela %s não existe', vtabela), NULL::text;
            RETURN;
        END IF;
        IF NOT EXISTS (SELECT 1 FROM pg_attribute WHERE attrelid = to_regclass(vtabela) AND attname = c.campo AND attnum > 0 AND NOT attisdropped) THEN
            RETURN QUERY SELECT false, format('Item %s: a tabela %s não tem o campo %s', c.item, vtabela, c.campo), NULL::text;
            RETURN;
        END IF;
        IF c.operador NOT IN ('=', '<>', '<', '<=', '>', '>=', 'LIKE', 'NOT LIKE') THEN
            RETURN QUERY SELECT false, format('Item %s: operador %s não aceito', c.item, c.operador), NULL::text;
            RETURN;
        END IF;
        vcondicao := vcondicao || CASE WHEN vcondicao = '' THEN '' ELSE ' AND ' END || format('%I %s %L', c.campo, c.operador, c.valor);
    END LOOP;
    RETURN QUERY SELECT true, ''::text, vcondicao;
END;
$$ LANGUAGE plpgsql;

-- Exclusão de um lote: até pqtddelecaoregistro linhas de ptabela com pcampodatafiltro anterior a pqtddiapermanece dias
-- atrás e que atendem pcondicao (o chamador a manda com as barras dobradas: '//' volta a '/'). Com pexecutar false
-- só conta o lote. mensagem = total do lote; retorno false com o erro quando o comando falha.
CREATE OR REPLACE FUNCTION fnc_delecaodinamica_registro(ptabela varchar, pcampodatafiltro varchar, pqtddiapermanece integer,
    pqtddelecaoregistro integer, pcondicao text, pexecutar boolean)
RETURNS TABLE (retorno boolean, mensagem text, linhasafetadas bigint) AS $$
DECLARE
    vfiltro text;
    vtotal bigint;
BEGIN
    vfiltro := format('%I < now() - %s * interval ''1 day''', pcampodatafiltro, pqtddiapermanece);
    IF coalesce(pcondicao, '') <> '' THEN
        vfiltro := vfiltro || ' AND (' || replace(pcondicao, '//', '/') || ')';
    END IF;
    IF pexecutar THEN
        EXECUTE format('DELETE FROM %s WHERE ctid IN (SELECT ctid FROM %s WHERE %s LIMIT %s)', ptabela::regclass, ptabela::regclass, vfiltro, pqtddelecaoregistro);
        GET DIAGNOSTICS vtotal = ROW_COUNT;
    ELSE
        EXECUTE format('SELECT count(*) FROM (SELECT 1 FROM %s WHERE %s LIMIT %s) t', ptabela::regclass, vfiltro, pqtddelecaoregistro) INTO vtotal;
    END IF;
    RETURN QUERY SELECT true, vtotal::text, vtotal;
EXCEPTION WHEN OTHERS THEN
    RETURN QUERY SELECT false, SQLERRM, 0::bigint;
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
