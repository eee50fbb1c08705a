/*
 * Loads a service's settings into the public properties of a derived class. Rows of
 * gerenciamentoservico_parametro for the service code are matched to properties by name, ignoring
 * case, and converted to each property's type. Loading runs inside the base constructor, and C#
 * runs derived property initializers before that, so an initializer supplies the default that a
 * row overrides. Code in a derived constructor body runs afterwards and can overwrite the loaded
 * values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Npgsql;
using Repositorio.DAL.Contexto;
using Repositorio.Services.Maintenance.Enums;
using Repositorio.Util;

namespace Repositorio.Services.Maintenance
{
    /// <summary>
    /// Parâmetros de um serviço: cada propriedade pública é lida de gerenciamentoservico_parametro
    /// (codigoservico, nomeparametro = nome da propriedade, valorparametro); sem linha, fica o valor padrão.
    /// </summary>
    public abstract class ParametroBase
    {
        /// <summary>
        /// Event log name and source, used when a stored value cannot be converted.
        /// </summary>
        protected readonly string EventoWindowsLog;
        protected readonly string EventoWindowsFonte;

        public int CodigoServico { get; private set; }
        /// <summary>
        /// Itself a public writable property, so a row with this name replaces the default of 5.
        /// </summary>
        public int TempoPadraoParametrosRecarregar { get; set; } = 5;

        /// <summary>
        /// When pContexto is null, a private Contexto is opened and disposed here. A Contexto
        /// passed in stays owned by the caller and is left open.
        /// </summary>
        protected ParametroBase(enuCodigoServico pCodigoServico, string pEventoWindowsLog, string pEventoWindowsFonte, Contexto pContexto)
        {
            CodigoServico = (int)pCodigoServico;
            EventoWindowsLog = pEventoWindowsLog;
            EventoWindowsFonte = pEventoWindowsFonte;
            if (pContexto == null)
            {
                using (var contexto = new Contexto())
                {
                    CarregarParametros(contexto);
                }
            }
            else
            {
                CarregarParametros(pContexto);
            }
        }

        public void CarregarParametros(Contexto pContexto)
        {
            // CanWrite is also true for a private setter, so CodigoServico is left out by name to
            // keep the query key from being overwritten. The dictionary is case-insensitive: a row
            // named tempopadraoparametrosrecarregar still sets TempoPadraoParametrosRecarregar.
            var propriedades = GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && p.Name != "CodigoServico").ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            pContexto.Usar("SELECT nomeparametro, valorparametro FROM gerenciamentoservico_parametro WHERE codigoservico = @codigoservico", cmd =>
            {
                using (var leitor = cmd.ExecuteReader())
                {
                    while (leitor.Read())
                    {
                        PropertyInfo propriedade;
                        // Rows that name no writable property are skipped.
                        if (!propriedades.TryGetValue(leitor.GetString(0), out propriedade))
                        {
                            continue;
                        }
                        string valor = leitor.IsDBNull(1) ? null : leitor.GetString(1);
                        try
                        {
                            // If a conversion fails, the property keeps its previous value, a
                            // warning is written, and the remaining rows still load.
                            propriedade.SetValue(this, Mapeador.Converter(valor, propriedade.PropertyType));
                        }
                        catch (Exception ex)
                        {
                            EventoWindows.GravarEvento(EventoWindowsLog, EventoWindowsFonte, String.Format("Parâmetro {0} com valor inválido: {1}", propriedade.Name, valor), System.Diagnostics.EventLogEntryType.Warning, ex);
                        }
                    }
                }
                return 0;
            }, new NpgsqlParameter("codigoservico", CodigoServico));
        }
    }
}
