using System.IO;
using System.IO.Compression;

namespace Repositorio.Util
{
    /// <summary>Operações de pasta e arquivo usadas na distribuição de XML.</summary>
    public static class Arquivo
    {
        public static void CreateFolder(string pCaminho)
        {
            Directory.CreateDirectory(pCaminho);
        }

        /// <summary>Exclui o arquivo, se existir.</summary>
        public static void ExcluirArquivo(string pArquivo)
        {
            if (File.Exists(pArquivo))
            {
                File.Delete(pArquivo);
            }
        }

        public static void GravarArquivo(string pCaminho, string pNomeArquivo, string pConteudo)
        {
            File.WriteAllText(Path.Combine(pCaminho, pNomeArquivo), pConteudo);
        }

        /// <summary>Compacta os arquivos da pasta no zip informado (substitui um zip de mesmo nome).</summary>
        public static void CompactarZip(string pArquivoZip, string pPasta)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pArquivoZip));
            ExcluirArquivo(pArquivoZip);
            ZipFile.CreateFromDirectory(pPasta, pArquivoZip);
        }
    }
}
