using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Repositorio.Services
{
    /// <summary>
    /// Início dos serviços: "Repositorio.Services.exe NOME" cria o serviço NOME e chama o seu ExecutarProcedimento
    /// a cada intervalo (appSettings IntervaloExecucaoSegundos) até ser parado; ao parar (Ctrl+C ou SIGTERM)
    /// põe bNonStop = false e chama mais uma vez, para que as threads de trabalho sejam retiradas.
    /// </summary>
    public static class Program
    {
        private static readonly ManualResetEvent oParar = new ManualResetEvent(false);

        public static int Main(string[] args)
        {
            object servico = args.Length == 1 ? CriarServico(args[0]) : null;
            if (servico == null)
            {
                Console.Error.WriteLine("Uso: Repositorio.Services.exe CleanService|ProcessarNumeracao|XmlDistribuicao|IDEE|DocumentoEletronico|GerarDocumentoAutomatico|ImportaNotaFiscalSimples");
                return 2;
            }

            var campoNonStop = servico.GetType().GetField("bNonStop");
            if (campoNonStop != null)
            {
                campoNonStop.SetValue(servico, true);
            }

            Console.CancelKeyPress += (s, e) => { e.Cancel = true; oParar.Set(); };
            AguardarSinaisUnix();

            int intervalo = Convert.ToInt32(ConfigurationManager.AppSettings["IntervaloExecucaoSegundos"] ?? "60");
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} iniciado (intervalo {2}s).", DateTime.Now, args[0], intervalo);
            do
            {
                Executar(servico);
            }
            while (!oParar.WaitOne(TimeSpan.FromSeconds(intervalo)));

            if (campoNonStop != null)
            {
                campoNonStop.SetValue(servico, false);
                List<Thread> threads = ThreadsTrabalho(servico);
                Executar(servico);
                // as threads retiradas (abortadas enquanto esperavam a próxima volta) terminam o seu tratamento antes do fim:
                // sob o Mono, o Environment.Exit que suspende uma thread enquanto ela entra num lock trava o processo
                DateTime limite = DateTime.Now.AddSeconds(5);
                foreach (Thread thread in threads)
                {
                    TimeSpan resta = limite - DateTime.Now;
                    thread.Join(resta > TimeSpan.Zero ? resta : TimeSpan.Zero);
                }
            }
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} parado.", DateTime.Now, args[0]);
            // como o host do serviço Windows ao parar: o processo termina, também as threads que só esperam a próxima volta
            Environment.Exit(0);
            return 0;
        }

        public static object CriarServico(string pNome)
        {
            switch (pNome)
            {
                case "CleanService": return new PelvivioCleanService.Agendamento();
                case "ProcessarNumeracao": return new PelvivioProcessarNumeracao.ProcessarNumeracao();
                case "XmlDistribuicao": return new PelvivioXmlDistribuicao.CopiaXmlDistribuicao();
                case "IDEE": return new DraleMexService.ConsultarImportarDocumento();
                case "DocumentoEletronico": return new ProcessamentoDocumentoEletronico.ProcessamentoDocumentoEletronico();
                case "GerarDocumentoAutomatico": return new GerarDocumentoAutomatico.GerarDocumentoAutomatico();
                case "ImportaNotaFiscalSimples": return new PelvivioImportaNotaFiscalSimples.PelvivioImportaNotaFiscalSimples();
                default: return null;
            }
        }

        /// <summary>Uma execução do serviço, como o timer do serviço Windows fazia.</summary>
        public static void Executar(object pServico)
        {
            var importaNota = pServico as PelvivioImportaNotaFiscalSimples.PelvivioImportaNotaFiscalSimples;
            if (importaNota != null)
            {
                importaNota.ImportaCTF();
                importaNota.Importar();
                return;
            }
            pServico.GetType().GetMethod("ExecutarProcedimento").Invoke(pServico, null);
        }

        /// <summary>As threads de trabalho do serviço: as das suas listas de controle (itens com a propriedade thrd).</summary>
        private static List<Thread> ThreadsTrabalho(object pServico)
        {
            var threads = new List<Thread>();
            foreach (FieldInfo campo in pServico.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var lista = campo.GetValue(pServico) as IList;
                PropertyInfo thrd = lista == null ? null : campo.FieldType.GetGenericArguments().Select(t => t.GetProperty("thrd")).FirstOrDefault();
                while (thrd != null)
                {
                    try
                    {
                        threads.AddRange(lista.Cast<object>().Select(i => (Thread)thrd.GetValue(i)).ToList());
                        break;
                    }
                    catch (InvalidOperationException)
                    {
                        // uma thread de trabalho incluiu ou retirou um item da lista durante a leitura: lê de novo
                    }
                }
            }
            return threads;
        }

        /// <summary>Sob o Mono, SIGTERM e SIGINT chegam por Mono.Unix.UnixSignal (Mono.Posix, carregado se existir).</summary>
        private static void AguardarSinaisUnix()
        {
            Type tipoSinal = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            Type tipoSignum = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            if (tipoSinal == null || tipoSignum == null)
            {
                return;
            }
            Array sinais = Array.CreateInstance(tipoSinal, 2);
            sinais.SetValue(Activator.CreateInstance(tipoSinal, Enum.Parse(tipoSignum, "SIGTERM")), 0);
            sinais.SetValue(Activator.CreateInstance(tipoSinal, Enum.Parse(tipoSignum, "SIGINT")), 1);
            var esperar = tipoSinal.GetMethod("WaitAny", new[] { sinais.GetType() });
            var thread = new Thread(() => { esperar.Invoke(null, new object[] { sinais }); oParar.Set(); });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
