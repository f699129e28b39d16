/*
 * Builds, signs, sends and prints Brazilian electronic invoices (NF-e) with two components: NFe
 * talks to the tax services and renders PDFs, and NFeDataSet assembles the invoice XML one
 * "field_code=value" string at a time. A caller first runs one of the InicializaComponente
 * overloads. These unpack support files from NFe.zip and set the environment, operation mode,
 * folders and certificate on NFe. CarregaNota then fills NFeDataSet from the DTOs: note-level
 * groups, one block per item, then closing groups, ending with Salvar. The transmit and preview
 * methods read the finished lot from NFeDataSet.LoteNFe. Other methods query receipts, cancel,
 * send correction letters, void number ranges, page through distributed documents by NSU and
 * export DANFE PDFs to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using DataTransfer.DTO;
using Facilities.classes;
using Facilities.Caches;
using MelvaRo.Services;
using DalroRa.Types.EventoGenerico.retEnvEvento;
using DalroRa.Types.NFe.RetconsReciNFe;
using DalroRa.Types.NFe.RetEnviNFe;
using Infra.TypeExtension;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Presentation.Infra.Context;
using System.Drawing;
using System.Drawing.Imaging;


namespace MelvaRo.Conector
{
    /// <summary>
    /// The instance keeps NFe, NFeDataSet and an IcmsService for its whole life, and later calls
    /// see the state left by earlier ones. The DANFE methods set NFe.LogotipoEmitente and then
    /// export in two separate steps on the shared component, so each export uses whichever logo was
    /// set last.
    /// </summary>
    public class NFeConector
    {
        /// <summary>
        /// Used only to work out the pMVAST percentage in ICMS ST blocks whose ST base modality is
        /// MargemValorAgregado. It receives the item's own ICMS base and ST base.
        /// </summary>
        private readonly IcmsService icmsService = new IcmsService();

        /// <summary>
        /// NFe 
        /// Contém interface para a comunicação com as APIs da Sefaz de cada estado
        /// Transmissão, cancelamento, geração de DANFE
        /// </summary>
        public NFeX.spdNFeX NFe { get; } = new NFeX.spdNFeX();

        /// <summary>
        /// NFe DataSet 
        /// Contém interface para geração da entidade do xml NFe
        /// </summary>
        public NFeDataSetX.spdNFeDataSetX NFeDataSet { get; } = new NFeDataSetX.spdNFeDataSetX();

        /// <summary>
        /// Only the whole hours of the local base offset are used, and daylight saving is ignored.
        /// UTC-3 gives "-03:00", and UTC+0 gives "+00:00".
        /// </summary>
        public string UtcOffset => $"{TimeZoneInfo.Local.BaseUtcOffset.Hours:+00;-00}:00";

        /// <summary>
        /// Makes sure the NF-e support files exist on disk by extracting them from NFe.zip in the
        /// application folder. There are three separate passes. The whole archive is extracted when
        /// the NF-e folder is missing, and again with overwrite when the production server list is
        /// older than a cutoff. The Esquemas and Templates folders are re-extracted on their own
        /// when they are missing or older than the zip. Every InicializaComponente overload calls
        /// this before it assigns paths that point into these folders.
        /// </summary>
        private void verificaArquivos()
        {
            // Adds a backslash only when the base directory lacks one. Both "C:\App\" and "C:\App"
            // give "C:\App\NFe.zip".
            var caminhoZip = AppDomain.CurrentDomain.BaseDirectory.EndsWith("\\")
                ? AppDomain.CurrentDomain.BaseDirectory + "NFe.zip"
                : AppDomain.CurrentDomain.BaseDirectory + "\\" + "NFe.zip";

            // On first run the whole archive goes into AppDataFolder, not into CaminhoArquivosNFe,
            // so the zip's own top folder has to produce the NF-e folder.
            // ZipFile.ExtractToDirectory without an overwrite flag throws IOException if one of
            // the target files already exists.
            if (!Directory.Exists(Context.CaminhoArquivosNFe))
            {
                ZipFile.ExtractToDirectory(caminhoZip, Context.AppDataFolder);
            }

            // When nfeServidoresProd.ini is older than the fixed date in the code, every file is
            // unpacked again and overwritten.
            if (File.GetLastWriteTime(Context.CaminhoArquivosNFe + "\\nfeServidoresProd.ini") < new DateTime(2021, 09, 12))
            {
                // File.GetLastWriteTime does not throw for a missing file. It returns the earliest
                // file time, so a missing ini also triggers this full overwrite pass.
                using var zip = ZipFile.OpenRead(caminhoZip);

                foreach (var entry in zip.Entries)
                {
                    // Entries with an empty Name are folder entries whose FullName ends in "/".
                    // ExtractToFile cannot write them, so they are skipped, and folders are
                    // created from the file entries' paths instead.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        // The folder is built by plain string concatenation of AppDataFolder and
                        // the entry's directory part, with no separator added here. For an entry
                        // "X/Esquemas/a.xsd", Path.GetDirectoryName gives "X\Esquemas" on Windows.
                        var path = Context.AppDataFolder + Path.GetDirectoryName(entry.FullName);

                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        // The overwrite flag replaces a file that is already there. Without it,
                        // ExtractToFile throws IOException on the first file that exists.
                        entry.ExtractToFile(Context.AppDataFolder + entry.FullName, true);
                    }
                }
            }

            // Folder timestamps act as a version check. The schema folder is refreshed when it is
            // missing or was last written before the zip file was. Directory.GetLastWriteTime also
            // accepts a file path, which is how the zip's time is read.
            var diretorioEsquemas = Context.CaminhoArquivosNFe + "\\Esquemas";
            if (!Directory.Exists(diretorioEsquemas) || Directory.GetLastWriteTime(diretorioEsquemas) < Directory.GetLastWriteTime(caminhoZip))
            {
                using var zip = ZipFile.OpenRead(caminhoZip);

                foreach (var entry in zip.Entries)
                {
                    // Entry names in a zip use forward slashes, so the match is on "/Esquemas".
                    // Any entry whose path contains that text is taken, including ones in deeper
                    // subfolders such as ".../Esquemas/v4/a.xsd".
                    if (!string.IsNullOrEmpty(entry.Name) && entry.FullName.Contains("/Esquemas"))
                    {
                        var path = Context.AppDataFolder + Path.GetDirectoryName(entry.FullName);

                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        entry.ExtractToFile(Context.AppDataFolder + entry.FullName, true);
                    }
                }

                // Overwriting files in place does not change a folder's own write time, so the
                // folder is stamped with the current time by hand. Without this, the folder stays
                // older than the zip and the schemas would be extracted again on every start.
                Directory.SetLastWriteTime(diretorioEsquemas, DateTime.Now);
            }

            // This is the same freshness test and extraction as for Esquemas, applied to
            // Templates, which holds the DANFE report models and the dataset dictionary.
            var diretorioTemplates = Context.CaminhoArquivosNFe + "\\Templates";
            if (!Directory.Exists(diretorioTemplates) || Directory.GetLastWriteTime(diretorioTemplates) < Directory.GetLastWriteTime(caminhoZip))
            {
                using var zip = ZipFile.OpenRead(caminhoZip);

                foreach (var entry in zip.Entries)
                {
                    // Only entries whose path contains "/Templates" are taken. Files outside that
                    // folder keep whatever the earlier passes left.
                    if (!string.IsNullOrEmpty(entry.Name) && entry.FullName.Contains("/Templates"))
                    {
                        var path = Context.AppDataFolder + Path.GetDirectoryName(entry.FullName);

                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        entry.ExtractToFile(Context.AppDataFolder + entry.FullName, true);
                    }
                }

                // The folder is stamped with the current time so the next start sees it as newer
                // than the zip and skips this pass.
                Directory.SetLastWriteTime(diretorioTemplates, DateTime.Now);
            }
        }


        /// <summary>
        /// These are the states whose contingency mode maps to SVC-AN. Any other state maps to
        /// SVC-RS. List.Contains compares the exact, case-sensitive text, so "sp" does not match
        /// "SP".
        /// </summary>
        private static readonly List<string> estadosSvcNacional = new List<string> { "AC", "AL", "AP", "MG", "PB", "RJ", "RS", "RR", "RO", "SC", "SE", "SP", "TO", "DF" };


        /// <summary>
        /// Picks the operation mode for NFe. Only the exact text "Normal" gives moNormal, whatever
        /// the state. Any other text, including null, means contingency. For example, a contingency
        /// mode with state "SP" gives moSVCAN, and with state "BA" it gives moSVCRS.
        /// </summary>
        private NFeX.ModoOperacaoNFe selecionaModoOperacao(string modoNFe, string siglaDoEstadoEmissor)
        {
            if (modoNFe == "Normal")
            {
                return NFeX.ModoOperacaoNFe.moNormal;
            }

            var estadoEstaNaSvcNacional = estadosSvcNacional.Contains(siglaDoEstadoEmissor);
            return estadoEstaNaSvcNacional ? NFeX.ModoOperacaoNFe.moSVCAN : NFeX.ModoOperacaoNFe.moSVCRS;
        }

        /// <summary>
        /// Turns the operation mode into the tpEmis code written in the ide group: moNormal gives 1
        /// and moSVCAN gives 6. The default gives 7, which covers moSVCRS and any other value of
        /// the enum.
        /// </summary>
        private int selecionaTipoDeEmissao(NFeX.ModoOperacaoNFe modoDeOperacao)
        {
            switch (modoDeOperacao)
            {
                case NFeX.ModoOperacaoNFe.moNormal: return 1;
                case NFeX.ModoOperacaoNFe.moSVCAN: return 6;
                default: return 7;
            }
        }

        /// <summary>
        /// This is the lighter setup, driven by the state registration alone. It does not set CNPJ,
        /// UF, certificate, schema validation, CSRT or NFeDataSet.DicionarioXML, so those keep
        /// whatever values the components already hold. Its portrait DANFE model is
        /// RetratoLogotipoCentralizado.rtm, unlike the two-argument overload.
        /// </summary>
        public void InicializaComponente(InscricaoEstadualDTO inscricaoEstadual)
        {
            // This has to run before the path assignments below, because they point into folders
            // that verificaArquivos creates or refreshes.
            verificaArquivos();

            NFe.ConfigurarSoftwareHouse("00000000000000", "SOFTWARE_HOUSE_KEY_PLACEHOLDER");
            // Production is chosen only on an exact match with "Produção". A value without the
            // accent, or with different case, falls through to homologation.
            NFe.Ambiente = inscricaoEstadual.AmbienteNFe == "Produção" ? NFeX.Ambiente.akProducao : NFeX.Ambiente.akHomologacao;
            NFe.ModoOperacao = selecionaModoOperacao(inscricaoEstadual.ModoNFe, inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.Sigla);
            NFe.ArquivoServidoresHom = Context.CaminhoArquivosNFe + "\\nfeServidoresHom.ini";
            NFe.ArquivoServidoresProd = Context.CaminhoArquivosNFe + "\\nfeServidoresProd.ini";
            NFe.DiretorioEsquemas = Context.CaminhoArquivosNFe + "\\Esquemas";
            NFe.DiretorioLog = Context.CaminhoArquivosNFe + "\\Log\\";
            NFe.DiretorioTemplates = Context.CaminhoArquivosNFe + "\\Templates";
            NFe.DiretorioXmlDestinatario = Context.CaminhoArquivosNFe + "\\XmlDestinatario";
            NFe.DiretorioLogErro = Context.CaminhoArquivosNFe + "\\LogErro";
            NFe.DiretorioTemporario = Context.CaminhoArquivosNFe + "\\Temporario";
            NFe.DiretorioDownloads = Context.CaminhoArquivosNFe + "\\Downloads";
            NFe.ModeloRetrato = Context.CaminhoArquivosNFe + "\\Templates\\Vm60\\Danfe\\RetratoLogotipoCentralizado.rtm";
            NFe.ModeloPaisagem = Context.CaminhoArquivosNFe + "\\Templates\\Vm60\\Danfe\\paisagem.rtm";
            NFe.ImprimirVolume = true;
            NFe.ImprimirDuplicata = false;
            NFe.HttpLibs = "wininet,sbb";
        }

        /// <summary>
        /// Inicializa configuração de N.F.E inserindo número CNPJ da empresa, configurando endereço de
        /// Arquivo INI e Diretório Templates e CNPJ
        /// </summary>
        public void InicializaComponente(EmpresaDTO empresa, InscricaoEstadualDTO inscricaoEstadual)
        {
            // The files are checked first so that the schema, template and dictionary paths set
            // below already exist when the components use them.
            verificaArquivos();

            NFe.ConfigurarSoftwareHouse("00000000000000", "SOFTWARE_HOUSE_KEY_PLACEHOLDER");
            // Any environment that is not production is treated as homologation.
            NFe.Ambiente = inscricaoEstadual.IsAmbienteNFeProducao ? NFeX.Ambiente.akProducao : NFeX.Ambiente.akHomologacao;
            NFe.ModoOperacao = selecionaModoOperacao(inscricaoEstadual.ModoNFe, inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.Sigla);
            // The full setup used before issuing a note continues here. It sets the company CNPJ
            // and certificate name, the issuer's state, schema validation before sending, DANFE
            // text and the dataset dictionary, and then the CSRT for the current environment.
            NFe.AnexarDanfePDF = true;
            NFe.ArquivoServidoresHom = Context.CaminhoArquivosNFe + "\\nfeServidoresHom.ini";
            NFe.ArquivoServidoresProd = Context.CaminhoArquivosNFe + "\\nfeServidoresProd.ini";
            // NFe.CNPJ takes the company's digits-only CNPJ. The same value goes into the emit
            // group later in CarregaEmitenteDados.
            NFe.CNPJ = empresa.CnpjApenasNumeros;
            NFe.DiretorioEsquemas = Context.CaminhoArquivosNFe + "\\Esquemas";
            NFe.DiretorioLog = Context.CaminhoArquivosNFe + "\\Log\\";
            NFe.DiretorioTemplates = Context.CaminhoArquivosNFe + "\\Templates";
            NFe.DiretorioXmlDestinatario = Context.CaminhoArquivosNFe + "\\XmlDestinatario";
            NFe.DiretorioLogErro = Context.CaminhoArquivosNFe + "\\LogErro";
            NFe.DiretorioTemporario = Context.CaminhoArquivosNFe + "\\Temporario";
            NFe.DiretorioDownloads = Context.CaminhoArquivosNFe + "\\Downloads";
            // This overload uses the plain Retrato.rtm portrait model. The other two overloads use
            // RetratoLogotipoCentralizado.rtm.
            NFe.ModeloRetrato = Context.CaminhoArquivosNFe + "\\Templates\\Vm60\\Danfe\\Retrato.rtm";
            NFe.ModeloPaisagem = Context.CaminhoArquivosNFe + "\\Templates\\Vm60\\Danfe\\paisagem.rtm";
            NFe.IgnoreInvalidCertificates = false;
            NFe.TipoCertificado = NFeX.TipoCertificado.ckFile;
            // NFe.UF is set from the registration's state here. TransmiteInutilizacaoDeNotas later
            // reads it back to get the state code, so voiding needs an overload that sets UF.
            NFe.UF = inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.Sigla;
            NFe.ValidarEsquemaAntesEnvio = true;
            NFe.ImprimirDuplicata = true;
            NFe.VersaoManual = "6.0";
            NFe.DanfeSimplificado = false;
            NFe.AtualizarArquivoServidores = true;
            NFe.NomeCertificado = empresa.NomeCertificadoNFe;
            NFe.ConexaoSegura = true;
            NFe.HttpLibs = "wininet,sbb";
            NFe.FraseContingencia = "DANFE em contingência";
            NFe.FraseHomologacao = "SEM VALOR FISCAL";
            NFe.QtdeCopias = 1;
            NFe.ImprimirVolume = true;
            // This second assignment is the one in effect when the method returns, so the DANFE is
            // set not to print duplicates.
            NFe.ImprimirDuplicata = false;
            // The dictionary path is built from NFe.DiretorioTemplates, so this line has to stay
            // after that property is assigned. NFeDataSet uses the file to map the
            // "field_code=value" strings onto the XML.
            NFeDataSet.DicionarioXML = NFe.DiretorioTemplates + "\\Conversor\\NFeDataSets.xml";

            // The CSRT pair is taken from the state record that matches the environment. If the
            // matching CSRT is null, neither CSRT nor IdCSRT is assigned here.
            // CarregaDadosTecnicosResponsavel applies the same choice when it writes idCSRT into
            // the XML, so the two places have to stay in step.
            if (inscricaoEstadual.IsAmbienteNFeHomologacao && inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.CsrtHomologacao != null)
            {
                NFe.CSRT = inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.CsrtHomologacao.Codigo;
                NFe.IdCSRT = inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.CsrtHomologacao.Id.ToString();
            }
            else if (inscricaoEstadual.IsAmbienteNFeProducao && inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.CsrtProducao != null)
            {
                NFe.CSRT = inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.CsrtProducao.Codigo;
                NFe.IdCSRT = inscricaoEstadual.Endereco.Municipio.UnidadeDaFederacao.CsrtProducao.Id.ToString();
            }
        }

        /// <summary>
        /// This setup uses only the company. It forces production and normal mode, and it takes the
        /// state from the headquarters address rather than from a state registration. No CSRT is
        /// set.
        /// </summary>
        public void InicializaComponente(EmpresaDTO empresa)
        {
            verificaArquivos();

            NFe.ConfigurarSoftwareHouse("00000000000000", "SOFTWARE_HOUSE_KEY_PLACEHOLDER");
            NFe.Ambiente = NFeX.Ambiente.akProducao;
            // Passing the literal "Normal" makes selecionaModoOperacao return moNormal, so the
            // state argument has no effect on the result here.
            NFe.ModoOperacao = selecionaModoOperacao("Normal", empresa.EnderecoDaSede.SiglaDoEstado);
            NFe.AnexarDanfePDF = true;
            NFe.ArquivoServidoresHom = Context.CaminhoArquivosNFe + "\\nfeServidoresHom.ini";
            NFe.ArquivoServidoresProd = Context.CaminhoArquivosNFe + "\\nfeServidoresProd.ini";
            NFe.CNPJ = empresa.CnpjApenasNumeros;
            NFe.DiretorioEsquemas = Context.CaminhoArquivosNFe + "\\Esquemas";
            NFe.DiretorioLog = Context.CaminhoArquivosNFe + "\\Log\\";
            NFe.DiretorioTemplates = Context.CaminhoArquivosNFe + "\\Templates";
            NFe.DiretorioXmlDestinatario = Context.CaminhoArquivosNFe + "\\XmlDestinatario";
            NFe.DiretorioLogErro = Context.CaminhoArquivosNFe + "\\LogErro";
            NFe.DiretorioTemporario = Context.CaminhoArquivosNFe + "\\Temporario";
            NFe.DiretorioDownloads = Context.CaminhoArquivosNFe + "\\Downloads";
            NFe.ModeloRetrato = Context.CaminhoArquivosNFe + "\\Templates\\Vm60\\Danfe\\RetratoLogotipoCentralizado.rtm";
            NFe.ModeloPaisagem = Context.CaminhoArquivosNFe + "\\Templates\\Vm60\\Danfe\\paisagem.rtm";
            NFe.IgnoreInvalidCertificates = false;
            NFe.TipoCertificado = NFeX.TipoCertificado.ckFile;
            NFe.UF = empresa.EnderecoDaSede.SiglaDoEstado;
            NFe.ValidarEsquemaAntesEnvio = true;
            NFe.ImprimirDuplicata = true;
            NFe.VersaoManual = "6.0";
            NFe.DanfeSimplificado = false;
            NFe.AtualizarArquivoServidores = true;
            NFe.NomeCertificado = empresa.NomeCertificadoNFe;
            NFe.ConexaoSegura = true;
            NFe.HttpLibs = "wininet,sbb";
            NFe.FraseContingencia = "DANFE em contingência";
            NFe.FraseHomologacao = "SEM VALOR FISCAL";
            NFe.QtdeCopias = 1;
            NFe.ImprimirVolume = true;
            NFe.ImprimirDuplicata = false;
            NFeDataSet.DicionarioXML = NFe.DiretorioTemplates + "\\Conversor\\NFeDataSets.xml";
        }

        /// <summary>
        /// The component returns certificate names joined by "|", which is split back into an
        /// array. For example, "A|B" gives ["A", "B"]. An empty string gives one empty element, and
        /// a trailing "|" adds an empty last element.
        /// </summary>
        public string[] ListaCertificados()
        {
            var listaCertificados = NFe.ListarCertificados("|");

            return listaCertificados.Split(new[] { '|' });
        }

        /// <summary>
        /// Turns logo bytes into a PNG file in the temp folder and returns its path, which the
        /// DANFE methods assign to NFe.LogotipoEmitente. Null bytes return null, which clears the
        /// logo. Bytes that are not an image make Image.FromStream throw ArgumentException. The
        /// files written here are not deleted in this class.
        /// </summary>
        private static string salvaLogotipo(byte[] logotipo)
        {
            if (logotipo == null) return null;

            using var stream = new MemoryStream(logotipo);
            // Image.FromStream needs its stream to stay open while the image is in use. Both using
            // declarations therefore last until the method ends, after Save has run.
            using var image = System.Drawing.Image.FromStream(stream);
            var pathToSave = Path.GetTempPath();
            var fileName = Path.GetRandomFileName().RemoveRight(4) + ".png";
            var filePath = pathToSave.Right(2) == "\\" ? pathToSave + fileName : pathToSave +  "\\" + fileName;
            // Saving as PNG converts whatever format the bytes were in, so the ".png" extension
            // matches the file's content.
            image.Save(filePath, ImageFormat.Png);

            return filePath;
        }

        /// <summary>
        /// Fills NFeDataSet with one complete note. The order of calls follows the XML groups: ide,
        /// autXML, references, emit, delivery place, dest, totals, the items, then transport,
        /// billing, payment and the remaining groups. It needs an InicializaComponente call first,
        /// because NFe.ModoOperacao, NFe.Ambiente and the dataset dictionary are read along the
        /// way. Missing data throws Exception with a Portuguese message partway through, after
        /// earlier groups have already been written.
        /// </summary>
        public void CarregaNota(NotaFiscalDeSaidaDTO nota, 
            EmpresaDTO empresa, 
            InscricaoEstadualDTO inscricaoEstadualDoEmitente, 
            ClienteFornecedorDTO cliente, 
            ClienteFornecedorDTO transportadora, 
            string cnpjCpfDoContabilista)
        {
            // Reads the optional import declarations from DeclaracaoDeImportacao.txt in the app
            // data folder. If the folder or file is missing it returns null, and the DI blocks and
            // import-tax fields are left out.
            List<DeclaracaoDeImportacao> desserializaDeclaracoesDeImportacao()
            {
                if (!Directory.Exists(Context.AppDataFolder) || !File.Exists(Context.AppDataFolder + "\\DeclaracaoDeImportacao.txt")) 
                {
                    return null;
                }

                var linhas = File.ReadAllLines(Context.AppDataFolder + "\\DeclaracaoDeImportacao.txt");
                return new DeclaracaoDeImportacaoDeserializer().DesserializaDeclaracoes(linhas);
            }

            // The file is read once before the item loop, so the declarations can be picked by
            // item position below.
            var declaracoesDeImportacao = desserializaDeclaracoesDeImportacao();

            // Incluir starts the note in the dataset. The SetCampo and part calls that follow
            // write into it until Salvar closes it at the end.
            NFeDataSet.Incluir();
            
            // CarregaIdeDados reads NFe.ModoOperacao to write tpEmis, so the component must be
            // initialized before this call.
            CarregaIdeDados(nota, inscricaoEstadualDoEmitente, cliente);
            CarregaAutorizadosDados(cnpjCpfDoContabilista);
            CarregaNFeDados(nota);
            CarregaNotasDeProdutorReferenciadas();
            CarregaEmitenteDados(empresa, inscricaoEstadualDoEmitente, nota);
            CarregaLocalEntregaDados(nota);
            CarregaDestinatarioDados(cliente);

            // The items are copied into a list once, so the totals and the numbered item loop see
            // the same sequence.
            var itens = nota.Itens.ToList();
            // The totals are computed here from the DTO values, before any item fields are
            // written, so they do not depend on the item loop. This call receives the declarations
            // list, and whether it is null changes the vNF rule.
            CarregaTotalNotaGeralDados(itens, nota, cliente, inscricaoEstadualDoEmitente, declaracoesDeImportacao);
            // CarregaTotalNotaGeralDados may have set vFCPUFDest, vICMSUFDest and vICMSUFRemet
            // already. This call runs after it and writes the same three fields from the item
            // sums.
            CarregaTotalIcmsUfDestinoDados(nota, cliente, inscricaoEstadualDoEmitente);

            // Import declarations match items by position: item 1 uses index 0, item 2 uses index
            // 1, and so on. The file therefore has to hold at least as many declarations as the
            // note has items, or the indexing throws ArgumentOutOfRangeException.
            var possuiDeclaracoesDeImportacao = declaracoesDeImportacao != null && declaracoesDeImportacao.Any();
            var numeroDoItem = 0;

            foreach (var item in itens)
            {
                // IncluirItem opens an item and SalvarItem closes it. Every per-item field has to
                // be written between the two. numeroDoItem counts from 1 and becomes nItem.
                NFeDataSet.IncluirItem();
                numeroDoItem++;

                CarregaProdutoDados(item, numeroDoItem, nota, inscricaoEstadualDoEmitente, cliente);
                // CarregaDetalhesDeExportacao reads DetExport.txt again on every pass of the loop,
                // so when that file exists the same export details are written into each item.
                CarregaDetalhesDeExportacao();

                if (possuiDeclaracoesDeImportacao)
                {
                    // The same declaration object is used twice for this item: once for the DI
                    // group here and once for the import tax (II) fields after IPI.
                    CarregaDeclaracaoDeImportacaoDados(declaracoesDeImportacao[numeroDoItem - 1]);
                }

                // Origin comes after the product and DI data and before the tax groups. It throws
                // if the stock item has no origin.
                CarregaOrigemDados(item, numeroDoItem);
                // Which ICMS block is written depends on the company's tax regime. For a regime
                // code that matches neither branch, no ICMS fields are written for the item.
                CarregaIcmsDados(item, numeroDoItem, empresa);
                CarregaIcmsInterestadualDados(item, nota, cliente, inscricaoEstadualDoEmitente, empresa);
                CarregaIpiDados(item);

                if (possuiDeclaracoesDeImportacao)
                {
                    CarregaImpostoDeImportacaoDados(declaracoesDeImportacao[numeroDoItem - 1]);
                }

                CarregaPisDados(item, numeroDoItem);
                CarregaPisStDados(item);
                CarregaCofinsDados(item, numeroDoItem);
                CarregaCofinsStDados(item);
                CarregaIsDados(item);
                CarregaIbsCbsDados(item);

                NFeDataSet.SalvarItem();
            }

            // After the loop, the note-level groups are written: volumes, billing, payment,
            // transport, the technical contact, additional information, export and agricultural
            // data.
            CarregaVolumeDados(nota);
            CarregaFaturaCobrancaDados(nota);
            CarregaPagamentoDados(nota);
            CarregaTransportadoraDados(nota, transportadora);
            CarregaDadosTecnicosResponsavel(inscricaoEstadualDoEmitente);
            CarregaDadosAdicionaisDaNota(nota);
            CarregaExportacao(nota, inscricaoEstadualDoEmitente, cliente);
            CarregaDadosAgropecuarios(nota);

            // Salvar finishes the note. From here on NFeDataSet.LoteNFe holds the lot that the
            // transmit and preview methods read.
            NFeDataSet.Salvar();
        }

        /// <summary>
        /// Signs the lot built by CarregaNota and sends it in asynchronous mode with lot id "1".
        /// The reply XML is deserialized into TRetEnviNFe. CarregaNota must have run first, since
        /// the lot is read from the dataset.
        /// </summary>
        public TRetEnviNFe TransmiteNFeModoAssincrono()
        {
            var lote = NFeDataSet.LoteNFe;
            // The signed lot returned by AssinarNota replaces the unsigned one. That signed text
            // is what gets sent, while NFeDataSet.LoteNFe itself is not reassigned here.
            lote = NFe.AssinarNota(lote);

            return RetEnviNFeDeserializer.Deserialize(NFe.EnviarNF("1", lote, false));
        }

        /// <summary>
        /// Same as the asynchronous path, signing the dataset's lot and sending it with lot id "1",
        /// but through EnviarNFSincrono.
        /// </summary>
        public TRetEnviNFe TransmiteNFeModoSincrono()
        {
            var lote = NFeDataSet.LoteNFe;
            lote = NFe.AssinarNota(lote);

            return RetEnviNFeDeserializer.Deserialize(NFe.EnviarNFSincrono("1", lote, false));
        }

        /// <summary>
        /// Returns the text of the file the component names as its last sent log. Any exception,
        /// such as a null path or a missing or locked file, is swallowed and gives null.
        /// </summary>
        public string RecuperaXmlEnvio()
        {
            try
            {
                return File.ReadAllText(NFe.UltimoLogEnvio);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the service about a receipt number and deserializes the reply into TRetConsReciNFe.
        /// </summary>
        public TRetConsReciNFe ConsultaRecibo(string numeroDoRecibo)
        {
            return RetConsReciNFeDeserializer.Deserialize(NFe.ConsultarRecibo(numeroDoRecibo));
        }

        /// <summary>
        /// Hands the access key, the sent lot XML and the receipt XML to the component to build the
        /// recipient's XML, passing null as the fourth argument. The result is returned as text.
        /// </summary>
        public string GeraXmlEnvioDestinatario(string chaveDeAcesso, string xmlEnvioLote, string xmlRecibo)
        {
            return NFe.GerarXMLEnvioDestinatario(chaveDeAcesso, xmlEnvioLote, xmlRecibo, null);
        }

        /// <summary>
        /// Reads "&lt;key&gt;-nfe.xml" from the XmlDestinatario folder. XmlDocument.Load throws if
        /// the file is missing or is not well-formed XML. InnerXml re-serializes the document, and
        /// with the default PreserveWhitespace of false, insignificant whitespace from the file is
        /// dropped.
        /// </summary>
        public string ConsultaXml(string chaveDeAcesso)
        {
            var caminhoXml = Context.CaminhoArquivosNFe + "\\XmlDestinatario\\" + chaveDeAcesso + "-nfe.xml";
            var xml = new XmlDocument();
            xml.Load(caminhoXml);

            return xml.InnerXml;
        }

        /// <summary>
        /// Exports a DANFE PDF without a logo to the temp folder. The file is named from the
        /// current date and time and the path is returned. Path.GetTempPath already ends in a
        /// separator, so the extra "\\" makes a doubled separator, which Windows path handling
        /// accepts.
        /// </summary>
        public string GeraDanfeEmPdf(string arquivoXml)
        {
            var caminhoPdf = Path.GetTempPath() + "\\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";
            // This overload prints the DANFE without a logo.
            NFe.LogotipoEmitente = null;
            NFe.ExportarDanfe("123", arquivoXml, null, 1, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Exports with the issuer's logo. salvaLogotipo writes the bytes to a temporary PNG, and
        /// null bytes clear the logo exactly as the one-argument overload does.
        /// </summary>
        public string GeraDanfeEmPdf(string arquivoXml, byte[] logotipo)
        {
            var caminhoPdf = Path.GetTempPath() + "\\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";
            NFe.LogotipoEmitente = salvaLogotipo(logotipo);
            NFe.ExportarDanfe("123", arquivoXml, null, 1, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Makes one DANFE PDF per non-blank XML. One XML returns that single PDF's path. Several
        /// are merged in order into one "-lote.pdf" with iTextSharp. The per-note PDFs stay in the
        /// temp folder after the merge.
        /// </summary>
        public string GeraDanfeEmPdfEmLote(IEnumerable<string> arquivosXml, byte[] logotipo = null)
        {
            if (arquivosXml == null)
            {
                throw new ArgumentNullException(nameof(arquivosXml));
            }

            // Null and whitespace entries are dropped before any work starts. For example, ["a", "
            // ", null] leaves ["a"]. If nothing is left, ArgumentException is thrown, and a null
            // sequence throws ArgumentNullException above.
            var xmls = arquivosXml.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            if (!xmls.Any())
            {
                throw new ArgumentException("Nenhum XML informado para geração da DANFE.", nameof(arquivosXml));
            }

            var arquivosPdf = new List<string>();
            foreach (var xml in xmls)
            {
                // The overload is picked by the logo: a null logo goes to the version that clears
                // LogotipoEmitente, otherwise the logo is saved and set for this export.
                var arquivoPdf = logotipo == null ? GeraDanfeEmPdf(xml) : GeraDanfeEmPdf(xml, logotipo);
                arquivosPdf.Add(arquivoPdf);
            }

            // With a single PDF there is no merge, and the caller gets that note's own file name
            // rather than a "-lote" name.
            if (arquivosPdf.Count == 1)
            {
                return arquivosPdf[0];
            }

            // The merged file's name is taken again from the current date and time, with "-lote"
            // added to tell it apart from the single-note PDFs.
            var caminhoLote = Path.GetTempPath() + "\\" + FileNameFacilities.FileNameFromCurrentDateTime() + "-lote.pdf";

            // FileShare.None keeps other processes from opening the output while pages are copied.
            // The using block closes the file even if the merge throws.
            using (var stream = new FileStream(caminhoLote, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var documento = new Document();
                try
                {
                    // PdfCopy has to be attached to the document before Open is called, so that
                    // opening the document starts the PDF output on the stream.
                    var copia = new PdfCopy(documento, stream);
                    documento.Open();

                    foreach (var arquivoPdf in arquivosPdf)
                    {
                        var leitor = new PdfReader(arquivoPdf);
                        try
                        {
                            var totalDePaginas = leitor.NumberOfPages;
                            // iTextSharp numbers pages from 1, so the loop runs from 1 through
                            // NumberOfPages inclusive.
                            for (var pagina = 1; pagina <= totalDePaginas; pagina++)
                            {
                                var paginaImportada = copia.GetImportedPage(leitor, pagina);
                                copia.AddPage(paginaImportada);
                            }

                            // FreeReader writes out what the copy still holds from this reader, so
                            // the reader can be closed before the next file is read. The finally
                            // block closes the reader and releases its file handle even when
                            // copying fails.
                            copia.FreeReader(leitor);
                        }
                        finally
                        {
                            leitor.Close();
                        }
                    }
                }
                finally
                {
                    // Closing the document finishes the merged PDF. The IsOpen check avoids
                    // calling Close on a document that never opened, which happens when the
                    // PdfCopy constructor throws.
                    if (documento.IsOpen())
                    {
                        documento.Close();
                    }
                }
            }

            return caminhoLote;
        }

        /// <summary>
        /// Like the logo overload, but the caller chooses the file name. ".pdf" is added here, so
        /// the name should be passed without an extension.
        /// </summary>
        public string GeraDanfeEmPdf(string arquivoXml, string fileName, byte[] logotipo)
        {
            var caminhoPdf = Path.GetTempPath() + "\\" + fileName + ".pdf";
            NFe.LogotipoEmitente = salvaLogotipo(logotipo);
            NFe.ExportarDanfe("123", arquivoXml, null, 1, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Renders a preview DANFE from the dataset's current lot, which is unsigned and not sent,
        /// so it needs CarregaNota first. The logo is handled the same way as in the export
        /// methods.
        /// </summary>
        public string GeraDanfePreviewEmPdf(byte[] logotipo)
        {
            var lote = NFeDataSet.LoteNFe;
            var caminhoPdf = Path.GetTempPath() + "\\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";
            NFe.LogotipoEmitente = salvaLogotipo(logotipo);
            NFe.ExportarPreverDanfe(lote, null, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Exports the PDF of a correction letter (CC-e) to the temp folder, with a name taken from
        /// the current date and time.
        /// </summary>
        public string GeraCceEmPdf(string arquivoXml)
        {
            var caminhoPdf = Path.GetTempPath() + "\\" + FileNameFacilities.FileNameFromCurrentDateTime() + ".pdf";
            NFe.ExportarCCe(arquivoXml, caminhoPdf);

            return caminhoPdf;
        }

        /// <summary>
        /// Sends the cancellation event for an authorized note and deserializes the reply into
        /// TRetEnvEvento. The event time is local time without an offset, and UtcOffset is passed
        /// separately. The call also passes event sequence 1 and lot id "1".
        /// </summary>
        public TRetEnvEvento CancelaNota(string chaveDeAcesso, string numeroProtocolo, string justificativa)
        {
            // The format has a literal T, a 24-hour clock and no fractions or zone, so 14:05:09
            // becomes "...T14:05:09". The offset is supplied separately from UtcOffset.
            var dataHora = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");

            return RetEnvEventoDeserializer.Deserialize(NFe.CancelarNFeEventoIdLote(chaveDeAcesso, numeroProtocolo, justificativa, dataHora, 1, UtcOffset, "1"));
        }

        /// <summary>
        /// Sends a correction letter and reads cStat, xMotivo and nProt from the reply. The caller
        /// supplies the state's IBGE code and the event sequence number. The "123" argument is
        /// passed through as it stands.
        /// </summary>
        public ProtocoloNFe EnviaCartaDeCorrecao(string chaveDeAcesso, string textoCorrecao, string codigoIBGEDoEstado, int sequencia)
        {
            var dataHora = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
            var retorno = NFe.EnviarCCe(chaveDeAcesso, textoCorrecao, dataHora, codigoIBGEDoEstado, "123", sequencia, UtcOffset);

            var xml = new XmlDocument();
            xml.LoadXml(retorno);

            // XPath cannot match elements in a namespace without a prefix, even when the reply
            // uses a default namespace. The prefixes a (web service envelope) and b (NF-e
            // namespace) are registered here for the paths below.
            var namespaces = new XmlNamespaceManager(xml.NameTable);
            namespaces.AddNamespace("a", "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4");
            namespaces.AddNamespace("b", "http://www.portalfiscal.inf.br/nfe");

            // The reply can hold an event result or only a batch status. The path is chosen by
            // whether "infEvento" appears. A rejection carries no nProt, so NumeroProtocolo is then
            // null.
            var caminho = retorno.Contains("infEvento")
                ? "/a:nfeResultMsg/b:retEnvEvento/b:retEvento/b:infEvento/b:"
                : "/a:nfeResultMsg/b:retEnvEvento/b:";

            // SelectSingleNode returns null when a node is missing, and then .InnerText throws
            // NullReferenceException. So cStat and xMotivo must be present on the chosen path.
            // nProt is read with ?. and may be null.
            return new ProtocoloNFe
            {
                CodigoSituacao = xml.SelectSingleNode(caminho + "cStat", namespaces).InnerText,
                Motivo = xml.SelectSingleNode(caminho + "xMotivo", namespaces).InnerText,
                NumeroProtocolo = xml.SelectSingleNode(caminho + "nProt", namespaces)?.InnerText
            };
        }

        /// <summary>
        /// Asks the service to void (inutilizar) a range of numbers. On cStat 102 it also loads the
        /// saved voiding XML into ArquivoXml. The padded values built first are used only to
        /// rebuild that file's name. The state comes from NFe.UF, so the component must have been
        /// set up with a state.
        /// </summary>
        public ProtocoloNFe TransmiteInutilizacaoDeNotas(InutilizacaoDeNFesDTO inutilizacao)
        {
            // ObterCodigoUF turns the state initials into its numeric code, and "00" pads it to
            // two digits, so 5 gives "05".
            var codigoUf = NFe.ObterCodigoUF(NFe.UF).ToString("00");
            var ano = inutilizacao.Data.Year.ToString().Right(2);
            // After RemoveNonNumericChars, the document is left-padded with zeros to 14
            // characters. An 11-digit CPF gains three leading zeros, and a 14-digit CNPJ is
            // unchanged.
            var cnpjCpf = inutilizacao.CnpjCpf.RemoveNonNumericChars().PadLeft(14, '0');
            var modelo = inutilizacao.ModeloNFe;
            // The series is padded to three characters, so "1" becomes "001". The numbers are
            // padded to nine digits, so 123 becomes "000000123". These match the fixed widths of
            // the saved file name.
            var serie = inutilizacao.SerieNFe.PadLeft(3, '0');
            var numeroInicial = inutilizacao.NumeroInicialNFe.ToString("000000000");
            var numeroFinal = inutilizacao.NumeroFinalNFe.ToString("000000000");
            var justificativa = inutilizacao.Justificativa;

            // The service call gets the raw series and numbers, not the padded forms. The first
            // argument is null. The reply is not taken from the return value but from the log file
            // read below.
            NFe.InutilizarNF(null, ano, cnpjCpf, modelo, inutilizacao.SerieNFe, inutilizacao.NumeroInicialNFe.ToString(), inutilizacao.NumeroFinalNFe.ToString(), justificativa);

            var recibo = new XmlDocument();
            // The voiding reply is loaded from the log file that the component names after the
            // call. A missing file makes XmlDocument.Load throw.
            recibo.Load(NFe.UltimoLogReciboInutilizacao);

            var namespaces = new XmlNamespaceManager(recibo.NameTable);
            namespaces.AddNamespace("a", "http://www.portalfiscal.inf.br/nfe");

            var protocolo = new ProtocoloNFe
            {
                CodigoSituacao = recibo.SelectSingleNode("/a:retInutNFe/a:infInut/a:cStat", namespaces).InnerText,
                Motivo = recibo.SelectSingleNode("/a:retInutNFe/a:infInut/a:xMotivo", namespaces).InnerText
            };

            // Only cStat 102 goes on to load the voiding XML. Any other status, such as a
            // rejection, returns at once with code and reason and no ArquivoXml.
            if (protocolo.CodigoSituacao != "102")
            {
                return protocolo;
            }

            var xmlInutilizacao = new XmlDocument();
            // The file name joins the state code, two-digit year, 14-digit document, model,
            // 3-digit series and two 9-digit numbers, then adds "-inut.xml". For example: "35" +
            // "24" + 14 digits + "55" + "001" + "000000001" + "000000010" + "-inut.xml".
            var caminhoXml = NFe.DiretorioXmlDestinatario + "\\" + codigoUf + ano + cnpjCpf + modelo + serie + numeroInicial + numeroFinal + "-inut.xml";
            xmlInutilizacao.Load(caminhoXml);
            protocolo.ArquivoXml = xmlInutilizacao.InnerXml;

            return protocolo;
        }

        /// <summary>
        /// Pages through the distribution service from ultimoNsu until the last NSU returned
        /// reaches the maximum NSU, collecting one summary per recognized document. MaxNSU starts
        /// at long.MaxValue so the first request always runs. Trace: start 0; reply ult 50, max
        /// 120; next request from 50; reply 100/120; then 120/120; the loop stops. A rejection
        /// throws Exception with "cStat - xMotivo" and drops the summaries gathered so far.
        /// </summary>
        public ResumosNFeDTO ConsultaDistribuicaoDFes(string cnpjCpf, int idEstado, long ultimoNsu)
        {
            var codigoUf = idEstado.ToString("00");
            var builder = new ResumoNFeBuilder();
            var resumos = new ResumosNFeDTO { MaxNSU = long.MaxValue, Resumos = new List<ResumoNFeDTO>() };

            while (ultimoNsu < resumos.MaxNSU)
            {
                // The NSU is sent as 15 zero-padded digits, so 42 becomes "000000000000042".
                var nsu = ultimoNsu.ToString("000000000000000");
                var retorno = new RetDistDFeInt(NFe.ConsultarDistribuicaoDFe(codigoUf, cnpjCpf, nsu, NFeX.TipoNSU.nkUltimo));

                if (retorno.IsRejeicao)
                {
                    throw new Exception($"{retorno.CStat} - {retorno.XMotivo}");
                }

                // The documents in one reply are handled in the order DocsZip gives them. A
                // resEvento summary that the builder returns as null is skipped.
                foreach (var documento in retorno.Lote.DocsZip)
                {
                    ResumoNFeDTO resumo;

                    // The checks run in order and use substring matching. Unknown schemas are
                    // skipped.
                    if (documento.Schema.Contains("resNFe"))
                    {
                        resumo = builder.CriaResumoUsandoSchemaResNFe(documento.Documento, cnpjCpf, documento.Nsu);
                    }
                    else if (documento.Schema.Contains("procNFe"))
                    {
                        resumo = builder.CriaResumoUsandoSchemaProcNFe(documento.Documento, cnpjCpf, documento.Nsu);
                    }
                    else if (documento.Schema.Contains("procEventoNFe"))
                    {
                        resumo = builder.CriaResumoUsandoSchemaProcEventoNFe(documento.Documento, cnpjCpf, documento.Nsu);
                    }
                    else if (documento.Schema.Contains("resEvento"))
                    {
                        resumo = builder.CriaResumoUsandoSchemaResEvento(documento.Documento, cnpjCpf, documento.Nsu);
                        if (resumo == null)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        continue;
                    }

                    resumos.Resumos.Add(resumo);
                }

                // The cursor and the ceiling both come from the latest reply. The loop ends once
                // UltNsu is no longer below MaxNsu.
                ultimoNsu = retorno.UltNsu;
                resumos.MaxNSU = retorno.MaxNsu;
            }

            return resumos;
        }

        /// <summary>
        /// Runs the same schema dispatch offline over saved "*ret-dfe.xml" replies in a folder.
        /// Rejected replies and files that fail to parse are skipped, and nothing is thrown. MaxNSU
        /// ends up as the value from the last file processed, and Directory.GetFiles does not
        /// promise any order.
        /// </summary>
        public ResumosNFeDTO TestaDistribuicaoDFes(string cnpjCpf, string caminho)
        {
            var resumos = new ResumosNFeDTO { Resumos = new List<ResumoNFeDTO>() };
            var builder = new ResumoNFeBuilder();

            foreach (var arquivo in Directory.GetFiles(caminho, "*ret-dfe.xml"))
            {
                // Everything that throws while reading one file is caught, so one bad file does
                // not stop the rest. Summaries already added from a file that fails partway stay
                // in the result.
                try
                {
                    var retorno = new RetDistDFeInt(File.ReadAllText(arquivo));
                    if (retorno.IsRejeicao)
                    {
                        continue;
                    }

                    // This is set from each file that is not rejected, so later files replace
                    // earlier values.
                    resumos.MaxNSU = retorno.MaxNsu;

                    foreach (var documento in retorno.Lote.DocsZip)
                    {
                        ResumoNFeDTO resumo;

                        if (documento.Schema.Contains("resNFe"))
                        {
                            resumo = builder.CriaResumoUsandoSchemaResNFe(documento.Documento, cnpjCpf, documento.Nsu);
                        }
                        else if (documento.Schema.Contains("procNFe"))
                        {
                            resumo = builder.CriaResumoUsandoSchemaProcNFe(documento.Documento, cnpjCpf, documento.Nsu);
                        }
                        else if (documento.Schema.Contains("procEventoNFe"))
                        {
                            resumo = builder.CriaResumoUsandoSchemaProcEventoNFe(documento.Documento, cnpjCpf, documento.Nsu);
                        }
                        else if (documento.Schema.Contains("resEvento"))
                        {
                            resumo = builder.CriaResumoUsandoSchemaResEvento(documento.Documento, cnpjCpf, documento.Nsu);
                            if (resumo == null)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            continue;
                        }

                        resumos.Resumos.Add(resumo);
                    }
                }
                catch
                {
                }
            }

            return resumos;
        }

        /// <summary>
        /// Sends a recipient manifestation event of the given type for the key. The event time is
        /// local time without an offset, with UtcOffset passed separately. The reply is wrapped in
        /// RetEnvEvento. The call also passes event sequence 1 and the literal "91".
        /// </summary>
        public RetEnvEvento TransmiteManifestacaoDoDestinatario(int tipoDeManifestacao, string cnpjCpf, string justificativa, string chaveDeAcesso)
        {
            var dataHora = $"{DateTime.Now:yyyy-MM-dd'T'HH:mm:ss}";

            return new RetEnvEvento(NFe.EnviarManifestacaoDestinatario(tipoDeManifestacao, chaveDeAcesso, cnpjCpf, justificativa, dataHora, 1, UtcOffset, "91"));
        }

        /// <summary>
        /// Asks the distribution service for one document by access key. The state code is sent as
        /// given, and the raw reply is wrapped in RetDistDFeInt.
        /// </summary>
        public RetDistDFeInt ConsultaDistribuicaoNFePelaChave(string codigoUF, string cnpjCpf, string chaveDeAcesso)
        {
            return new RetDistDFeInt(NFe.ConsultarDistribuicaoDFeChave(codigoUF, cnpjCpf, chaveDeAcesso));
        }

        /// <summary>
        /// Writes the ide group. It first requires Finalidade and IsConsumidorFinal and throws if
        /// either is missing. In contingency mode, meaning any mode other than moNormal, it also
        /// requires DataEHoraContingencia and adds the contingency time and justification.
        /// </summary>
        private void CarregaIdeDados(NotaFiscalDeSaidaDTO nota, InscricaoEstadualDTO inscricaoEstadualDoEmitente, ClienteFornecedorDTO cliente)
        {
            if (!nota.Finalidade.HasValue)
            {
                throw new Exception("Finalidade não informada!");
            }

            if (!nota.IsConsumidorFinal.HasValue)
            {
                throw new Exception("Opção de consumidor final (sim/não) não realizada!");
            }

            NFeDataSet.SetCampo("Id_A03=");
            NFeDataSet.SetCampo("versao_A02=4.00");
            NFeDataSet.SetCampo("cUF_B02=" + inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.CodigoIbge);
            // Random.Next excludes its upper bound, so cNF falls between 1 and 99,999,998 and has
            // no padding. A new Random is created on each call.
            NFeDataSet.SetCampo($"cNF_B03={new Random().Next(1, 99999999)}");
            NFeDataSet.SetCampo("natOp_B04=" + nota.NaturezaDeOperacao.Descricao);
            NFeDataSet.SetCampo("mod_B06=55");
            NFeDataSet.SetCampo("serie_B07=" + nota.SerieNotaFiscal);
            NFeDataSet.SetCampo("nNF_B08=" + nota.NumeroNotaFiscal);
            // Emission and exit times get the UtcOffset suffix. An emission at 14:30 local time in
            // UTC-3 becomes "...T14:30:00-03:00".
            NFeDataSet.SetCampo($"dhEmi_B09={nota.DataDeEmissao:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
            NFeDataSet.SetCampo($"dhsaient_B10={nota.DataDeSaida:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
            if (nota.DataPrevistaDeEntrega.HasValue) NFeDataSet.SetCampo($"dPrevEntrega_B10a={nota.DataPrevistaDeEntrega:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
            NFeDataSet.SetCampo($"tpNF_B11={nota.TipoDeNotaFiscal}");
            // idDest is Exterior for a foreign client. Otherwise it is Interna or Interestadual,
            // depending on the IBGE codes of the client's and issuer's municipalities.
            NFeDataSet.SetCampo("idDest_B11a=" + getIdentificadorNFeDeAcordoComDestinatario(cliente, inscricaoEstadualDoEmitente));
            NFeDataSet.SetCampo("cMunFG_B12=" + inscricaoEstadualDoEmitente.Endereco.Municipio.CodigoIbge);
            NFeDataSet.SetCampo("tpImp_B21=1");
            // tpEmis follows the component's current operation mode, so it agrees with how
            // InicializaComponente configured NFe for this note.
            NFeDataSet.SetCampo("tpEmis_B22=" + selecionaTipoDeEmissao(NFe.ModoOperacao));
            NFeDataSet.SetCampo("cDV_B23=0");
            // tpAmb is 1 only when AmbienteNFe is exactly "Produção" and 2 otherwise. It is worked
            // out from the DTO text here, not from NFe.Ambiente.
            NFeDataSet.SetCampo($"tpAmb_B24={(inscricaoEstadualDoEmitente.AmbienteNFe == "Produção" ? 1 : 2)}");
            NFeDataSet.SetCampo($"finNFe_B25={nota.Finalidade.Value}");
            NFeDataSet.SetCampo($"indFinal_B25a={nota.IsConsumidorFinal.Value}");
            NFeDataSet.SetCampo("procEmi_B26=0");
            NFeDataSet.SetCampo("verProc_B27=" + Context.CurrentVersion);
            NFeDataSet.SetCampo("indPres_B25b=9"); //Não se aplica (por exemplo, Nota Fiscal complementar ou de ajuste)
            NFeDataSet.SetCampo("indIntermed_B25c=0"); //Indicador de intermediador/marketplace
            
            // Any mode other than moNormal is contingency. It requires the time contingency
            // started and sends a fixed justification text.
            if (NFe.ModoOperacao != NFeX.ModoOperacaoNFe.moNormal) 
            {
                if (!inscricaoEstadualDoEmitente.DataEHoraContingencia.HasValue)
                {
                    throw new Exception("Data e hora da entrada em contingência não informada!");
                }
                NFeDataSet.SetCampo($"dhCont_B28={inscricaoEstadualDoEmitente.DataEHoraContingencia.Value:yyyy-MM-dd'T'HH:mm:ss}{UtcOffset}");
                NFeDataSet.SetCampo("xJust_B29=Problemas de comunicação com a SEFAZ de origem.");
            }
        }

        /// <summary>
        /// A foreign client gives Exterior. Otherwise the Left(2) values of the client's and
        /// issuer's IBGE municipality codes are compared: equal gives Interna, different gives
        /// Interestadual.
        /// </summary>
        private string getIdentificadorNFeDeAcordoComDestinatario(ClienteFornecedorDTO cliente, InscricaoEstadualDTO inscricaoEstadualDoEmitente)
        {
            if (cliente.IsEstrangeiro)
            {
                return DestinoDaOperacao.Exterior;
            }

            bool operacaoInterna = cliente.Municipio.CodigoIBGE.Left(2) == inscricaoEstadualDoEmitente.Endereco.Municipio.CodigoIbge.Left(2);
            return operacaoInterna ? DestinoDaOperacao.Interna : DestinoDaOperacao.Interestadual;
        }

        /// <summary>
        /// Adds one autXML entry for the accountant when a document is given. Length 14 is written
        /// as CNPJ and any other length as CPF. A formatted CPF such as "123.456.789-01" is also 14
        /// characters, so callers must pass digits only.
        /// </summary>
        private void CarregaAutorizadosDados(string cnpjCpfDoContabilista)
        {
            if (cnpjCpfDoContabilista == null)
            {
                return;
            }

            // IncluirParte and SalvarParte bracket one occurrence of a repeatable group. The name
            // passed to both must match.
            NFeDataSet.IncluirParte("autXML");
            NFeDataSet.SetCampo(cnpjCpfDoContabilista.Length == 14 ? "CNPJ_GA02=" + cnpjCpfDoContabilista : "CPF_GA03=" + cnpjCpfDoContabilista);
            NFeDataSet.SalvarParte("autXML");
        }

        /// <summary>
        /// Adds one NREF group with refNFe for each referenced note. A null or empty list adds
        /// nothing.
        /// </summary>
        private void CarregaNFeDados(NotaFiscalDeSaidaDTO nota)
        {
            if (nota.NotasReferenciadas != null && nota.NotasReferenciadas.Any())
            {
                foreach (var notaReferenciada in nota.NotasReferenciadas)
                {
                    NFeDataSet.IncluirParte("NREF");
                    NFeDataSet.SetCampo("refNFe_BA02=" + notaReferenciada.ChaveDeAcesso);
                    NFeDataSet.SalvarParte("NREF");
                }
            }
        }

        /// <summary>
        /// Reads references to producer notes from NFProdutorReferenciada.txt, one "key=value" line
        /// per field. The keys are ignored: every seven lines form one reference, mapped by
        /// position to cUF, AAMM, CPF, IE, mod, serie and nNF. Leftover lines that do not fill a
        /// group of seven are dropped. A line without "=" throws IndexOutOfRangeException. A value
        /// that itself contains "=" is cut at the second "=".
        /// </summary>
        private void CarregaNotasDeProdutorReferenciadas()
        {
            if (!Directory.Exists(Context.AppDataFolder) || !File.Exists(Context.AppDataFolder + "\\NFProdutorReferenciada.txt"))
            {
                return;
            }

            var linhas = File.ReadAllLines(Context.AppDataFolder + "\\NFProdutorReferenciada.txt");
            var split = new[] { '=' };
            var valores = new List<string>();
            var notasReferenciadas = new List<List<string>>();
            var i = 0;

            foreach (var s in linhas)
            {
                var campo = s.Split(split);
                valores.Add(campo[1]);
                i++;

                // After the seventh value, the group is copied into the result and the counter
                // starts again at zero for the next reference.
                if (i == 7)
                {
                    i = 0;
                    notasReferenciadas.Add(valores.ToList());
                    valores = new List<string>();
                }
            }

            foreach (var notasReferencia in notasReferenciadas)
            {
                NFeDataSet.IncluirParte("NREF");

                NFeDataSet.SetCampo("cUF_BA11=" + notasReferencia[0]);
                NFeDataSet.SetCampo("AAMM_BA12=" + notasReferencia[1]);
                NFeDataSet.SetCampo("CPF_BA14="  + notasReferencia[2]);
                NFeDataSet.SetCampo("IE_BA15="   + notasReferencia[3]);
                NFeDataSet.SetCampo("mod_BA16="  + notasReferencia[4]);
                NFeDataSet.SetCampo("serie_BA17="+ notasReferencia[5]);
                NFeDataSet.SetCampo("nNF_BA18="  + notasReferencia[6]);

                NFeDataSet.SalvarParte("NREF");
            }
        }

        /// <summary>
        /// Writes the fixed technical-contact fields. idCSRT is added only when the state record
        /// has a CSRT for the current environment, using the same choice InicializaComponente made
        /// when it set NFe.CSRT.
        /// </summary>
        private void CarregaDadosTecnicosResponsavel(InscricaoEstadualDTO inscricaoEstadualDoEmitente)
        {
            NFeDataSet.SetCampo("CNPJ_ZD02=00000000000000");
            NFeDataSet.SetCampo("xContato_ZD04=Suporte");
            NFeDataSet.SetCampo("email_ZD05=suporte@softwarehouse.example");
            NFeDataSet.SetCampo("fone_ZD06=0000000000");
            if (inscricaoEstadualDoEmitente.IsAmbienteNFeHomologacao && inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.CsrtHomologacao != null)
            {
                NFeDataSet.SetCampo("idCSRT_ZD08=" + inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.CsrtHomologacao.Id);
            }
            else if (inscricaoEstadualDoEmitente.IsAmbienteNFeProducao && inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.CsrtProducao != null)
            {
                NFeDataSet.SetCampo("idCSRT_ZD08=" + inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.CsrtProducao.Id);
            }
        }

        /// <summary>
        /// Line breaks become spaces and ends are trimmed. Square brackets are also removed from
        /// the tax-authority text. For example, "A\r\nB" becomes "A  B", with two spaces because \r
        /// and \n are each replaced.
        /// </summary>
        private void CarregaDadosAdicionaisDaNota(NotaFiscalDeSaidaDTO nota)
        {
            if (nota.InformacoesAdicionaisFisco != null) NFeDataSet.SetCampo("infAdFisco_Z02=" + nota.InformacoesAdicionaisFisco.Replace("\n", " ").Replace("\r", " ").Replace("[", "").Replace("]", "").Trim());
            if (nota.InformacoesComplementares != null) NFeDataSet.SetCampo("infCpl_Z03=" + nota.InformacoesComplementares.Replace("\n", " ").Replace("\r", " ").Trim());
        }

        /// <summary>
        /// Export-place fields are written only for a foreign client on an outgoing note. The exit
        /// state is the issuer's state, and the place name is passed through Truncate(60).
        /// </summary>
        private void CarregaExportacao(NotaFiscalDeSaidaDTO nota, InscricaoEstadualDTO inscricaoEstadualDoEmitente, ClienteFornecedorDTO cliente)
        {
            if (cliente.IsEstrangeiro && nota.TipoDeNotaFiscal == Constants.VO.TipoDeNotaFiscalVO.Saida.Id)
            {
                NFeDataSet.SetCampo("UFSaidaPais_ZA02=" + inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.Sigla);
                NFeDataSet.SetCampo("xLocExporta_ZA03=" + inscricaoEstadualDoEmitente.Endereco.Municipio.Nome.Truncate(60));
            }
        }

        /// <summary>
        /// Validates the regime code and the issuer's address, throwing at the first missing part,
        /// then writes the emit group. CRT 0 counts as not informed. The country is fixed as Brazil
        /// (1058).
        /// </summary>
        private void CarregaEmitenteDados(EmpresaDTO empresa, InscricaoEstadualDTO inscricaoEstadualDoEmitente, NotaFiscalDeSaidaDTO nota)
        {
            if (empresa.CodigoRegimeTributario == 0)
            {
                throw new Exception("Regime tributário do emitente não informado!");
            }

            if (string.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Logradouro))
            {
                throw new Exception("Endereço do emitente não contém o logradouro!");
            }

            if (string.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Numero))
            {
                throw new Exception("Endereço do emitente não contém o número!");
            }

            if (string.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Bairro))
            {
                throw new Exception("Endereço do emitente não contém o bairro!");
            }

            if (string.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Municipio.Nome))
            {
                throw new Exception("Endereço do emitente não contém o município!");
            }

            if (string.IsNullOrEmpty(inscricaoEstadualDoEmitente.Endereco.Cep))
            {
                throw new Exception("Endereço do emitente não contém o CEP!");
            }

            NFeDataSet.SetCampo($"CRT_C21={empresa.CodigoRegimeTributario}");
            // Both branches take the value from CnpjApenasNumeros. For a non-legal-entity company
            // it is written as CPF.
            NFeDataSet.SetCampo(empresa.IsJuridica ? "CNPJ_C02=" + empresa.CnpjApenasNumeros : "CPF_C02a=" + empresa.CnpjApenasNumeros);
            NFeDataSet.SetCampo("xNome_C03=" + empresa.RazaoSocial);
            NFeDataSet.SetCampo("xFant_C04=" + empresa.Nome);
            NFeDataSet.SetCampo("xLgr_C06=" + inscricaoEstadualDoEmitente.Endereco.Logradouro);
            NFeDataSet.SetCampo("nro_C07=" + inscricaoEstadualDoEmitente.Endereco.Numero);
            NFeDataSet.SetCampo("xBairro_C09=" + inscricaoEstadualDoEmitente.Endereco.Bairro);
            NFeDataSet.SetCampo("cMun_C10=" + inscricaoEstadualDoEmitente.Endereco.Municipio.CodigoIbge);
            NFeDataSet.SetCampo("xMun_C11=" + inscricaoEstadualDoEmitente.Endereco.Municipio.Nome);
            NFeDataSet.SetCampo("UF_C12=" + inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.Sigla);
            NFeDataSet.SetCampo("CEP_C13=" + inscricaoEstadualDoEmitente.Endereco.Cep.RemoveNonNumericChars());
            NFeDataSet.SetCampo("cPais_C14=1058");
            NFeDataSet.SetCampo("xPais_C15=BRASIL");
            if (!string.IsNullOrEmpty(empresa.Telefone)) NFeDataSet.SetCampo("fone_C16=" + empresa.Telefone.RemoveNonNumericChars());
            // The state registration comes from the note's NumeroDaInscricaoEstadual, not from the
            // registration DTO passed in, with non-digits removed.
            NFeDataSet.SetCampo("IE_C17=" + nota.NumeroDaInscricaoEstadual.RemoveNonNumericChars());
        }

        /// <summary>
        /// Writes the dest group. Checks and writes alternate, so a missing street, number,
        /// neighbourhood or municipality throws after some recipient fields are already in the
        /// dataset.
        /// </summary>
        private void CarregaDestinatarioDados(ClienteFornecedorDTO cliente)
        {
            if (cliente.IsEstrangeiro)
            {
                // A foreign recipient is identified by the value of InscricaoMunicipal instead of
                // a CNPJ or CPF.
                NFeDataSet.SetCampo("idEstrangeiro_E03a=" + cliente.InscricaoMunicipal);
            }
            else
            {
                NFeDataSet.SetCampo(cliente.Juridica ? "CNPJ_E02=" + cliente.Cnpj : "CPF_E03=" + cliente.Cpf);
            }

            // In homologation the name is replaced by the test text, whatever the client's real
            // name is.
            NFeDataSet.SetCampo($"xNome_E04={(NFe.Ambiente == NFeX.Ambiente.akHomologacao ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : cliente.Nome)}");

            if (string.IsNullOrEmpty(cliente.Logradouro))
            {
                throw new Exception("Endereço do destinatário não contém o logradouro!");
            }
            NFeDataSet.SetCampo("xLgr_E06=" + cliente.Logradouro);

            if (string.IsNullOrEmpty(cliente.Numero))
            {
                throw new Exception("Endereço do destinatário não contém o número!");
            }
            NFeDataSet.SetCampo("nro_E07=" + cliente.Numero);

            if (!string.IsNullOrEmpty(cliente.Complemento))
            {
                NFeDataSet.SetCampo("xCpl_E08=" + cliente.Complemento);
            }

            if (string.IsNullOrEmpty(cliente.Bairro))
            {
                throw new Exception("Endereço do destinatário não contém o bairro!");
            }
            NFeDataSet.SetCampo("xBairro_E09=" + cliente.Bairro);

            // The municipality is checked by IdMunicipio. A non-zero id is taken to mean that
            // Municipio is loaded, because its fields are read next without a null check.
            if (cliente.IdMunicipio == 0)
            {
                throw new Exception("Endereço do destinatário não contém o município!");
            }
            NFeDataSet.SetCampo("cMun_E10=" + cliente.Municipio.CodigoIBGE);
            NFeDataSet.SetCampo("xMun_E11=" + cliente.Municipio.Nome);
            NFeDataSet.SetCampo("UF_E12=" + cliente.Municipio.SiglaDoEstado);

            if (!string.IsNullOrEmpty(cliente.Cep))
            {
                NFeDataSet.SetCampo("CEP_E13=" + cliente.Cep.RemoveNonNumericChars());
            }

            NFeDataSet.SetCampo("cPais_E14=" + cliente.Pais.CodigoRfb);
            NFeDataSet.SetCampo("xPais_E15=" + cliente.Pais.Nome);

            if (!string.IsNullOrEmpty(cliente.Telefone))
            {
                NFeDataSet.SetCampo("fone_E16=" + cliente.Telefone.RemoveNonNumericChars());
            }

            if (cliente.IsPossuiInscricaoEstadual)
            {
                NFeDataSet.SetCampo("IE_E17=" + cliente.InscricaoEstadual.RemoveNonNumericChars());
            }

            // indIEDest is 1 when the client has a registration, 2 when it is exempt, and 9
            // otherwise. A client flagged as both registered and exempt gets 1, because the first
            // check wins.
            if (cliente.IsPossuiInscricaoEstadual)
            {
                NFeDataSet.SetCampo("indIEDest_E16a=1");
            }
            else if (cliente.IsIsentoDeInscricaoEstadual)
            {
                NFeDataSet.SetCampo("indIEDest_E16a=2");
            }
            else
            {
                NFeDataSet.SetCampo("indIEDest_E16a=9");
            }

            if (!string.IsNullOrWhiteSpace(cliente.EmailNFe))
            {
                NFeDataSet.SetCampo("email_E19=" + cliente.EmailNFe.Left(60));
            }
        }

        /// <summary>
        /// The delivery-place group is written only when both the id and the loaded object exist.
        /// It follows the same check-then-write pattern as the recipient, including the
        /// homologation name.
        /// </summary>
        private void CarregaLocalEntregaDados(NotaFiscalDeSaidaDTO nota)
        {
            if (!nota.IdLocalDeEntrega.HasValue || nota.LocalDeEntrega == null)
            {
                return;
            }

            NFeDataSet.SetCampo(nota.LocalDeEntrega.Juridica ? "CNPJ_G02=" + nota.LocalDeEntrega.Cnpj : "CPF_G02a=" + nota.LocalDeEntrega.Cpf);
            NFeDataSet.SetCampo($"xNome_G02b={(NFe.Ambiente == NFeX.Ambiente.akHomologacao ? "NF-E EMITIDA EM AMBIENTE DE HOMOLOGACAO - SEM VALOR FISCAL" : nota.LocalDeEntrega.Nome)}");

            if (string.IsNullOrEmpty(nota.LocalDeEntrega.Logradouro))
            {
                throw new Exception("Local de entrega não contém o logradouro!");
            }
            NFeDataSet.SetCampo("xLgr_G03=" + nota.LocalDeEntrega.Logradouro);

            if (string.IsNullOrEmpty(nota.LocalDeEntrega.Numero))
            {
                throw new Exception("Local de entrega não contém o número!");
            }
            NFeDataSet.SetCampo("nro_G04=" + nota.LocalDeEntrega.Numero);

            if (!string.IsNullOrEmpty(nota.LocalDeEntrega.Complemento))
            {
                NFeDataSet.SetCampo("xCpl_G05=" + nota.LocalDeEntrega.Complemento);
            }

            if (string.IsNullOrEmpty(nota.LocalDeEntrega.Bairro))
            {
                throw new Exception("Local de entrega não contém o bairro!");
            }
            NFeDataSet.SetCampo("xBairro_G06=" + nota.LocalDeEntrega.Bairro);

            if (nota.LocalDeEntrega.IdMunicipio == 0)
            {
                throw new Exception("Local de entrega não contém o município!");
            }
            NFeDataSet.SetCampo("cMun_G07=" + nota.LocalDeEntrega.Municipio.CodigoIBGE);
            NFeDataSet.SetCampo("xMun_G08=" + nota.LocalDeEntrega.Municipio.Nome);
            NFeDataSet.SetCampo("UF_G09=" + nota.LocalDeEntrega.Municipio.SiglaDoEstado);

            if (!string.IsNullOrEmpty(nota.LocalDeEntrega.Cep))
            {
                NFeDataSet.SetCampo("CEP_G10=" + nota.LocalDeEntrega.Cep.RemoveNonNumericChars());
            }

            NFeDataSet.SetCampo("cPais_G11=" + nota.LocalDeEntrega.Pais.CodigoRfb);
            NFeDataSet.SetCampo("xPais_G12=" + nota.LocalDeEntrega.Pais.Nome);

            if (!string.IsNullOrEmpty(nota.LocalDeEntrega.Telefone))
            {
                NFeDataSet.SetCampo("fone_G13=" + nota.LocalDeEntrega.Telefone.RemoveNonNumericChars());
            }

            if (!string.IsNullOrWhiteSpace(nota.LocalDeEntrega.EmailNFe))
            {
                NFeDataSet.SetCampo("email_G14=" + nota.LocalDeEntrega.EmailNFe.Left(60));
            }
            
            if (nota.LocalDeEntrega.IsPossuiInscricaoEstadual)
            {
                NFeDataSet.SetCampo("IE_G15=" + nota.LocalDeEntrega.InscricaoEstadual.RemoveNonNumericChars());
            }
        }

        /// <summary>
        /// Writes the product fields of one item and, for ANP products, the fuel group. Numbers use
        /// the current culture and then commas become points, because a culture such as pt-BR
        /// prints a decimal comma. Quantities keep up to four decimals (2.5 gives "2.5"; 1.23456
        /// gives "1.2346"). Unit values keep 2 to 10 decimals (10 gives "10.00"). Totals keep two
        /// decimals.
        /// </summary>
        private void CarregaProdutoDados(NotaFiscalDeSaidaDTO.ItemDTO item, int numeroDoItem, NotaFiscalDeSaidaDTO nota, InscricaoEstadualDTO inscricaoEstadualDoEmitente, ClienteFornecedorDTO cliente)
        {
            NFeDataSet.SetCampo($"nItem_H02={numeroDoItem}");
            if (item.ItemDeEstoque == null)
            {
                throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código!");
            }
            NFeDataSet.SetCampo($"cProd_I02={item.ItemDeEstoque.Id}");
            // An empty GTIN is sent as "SEM GTIN". The same value is used for both cEAN and
            // cEANTrib.
            var gtin = string.IsNullOrEmpty(item.ItemDeEstoque.Gtin) ? "SEM GTIN" : item.ItemDeEstoque.Gtin;
            NFeDataSet.SetCampo("cEAN_I03=" + gtin);
            // Line breaks in the description become spaces, the result is trimmed and then passed
            // through Truncate(120). Additional item information gets the same line-break cleanup
            // but no Truncate.
            NFeDataSet.SetCampo("xProd_I04=" + item.Especificacoes.Replace("\n", " ").Replace("\r", " ").Trim().Truncate(120));
            if(!string.IsNullOrWhiteSpace(item.InformacoesAdicionais)) NFeDataSet.SetCampo("infAdProd_V01=" + item.InformacoesAdicionais.Replace("\n", " ").Replace("\r", " ").Trim());
            if (string.IsNullOrEmpty(item.ItemDeEstoque.CodigoNcm))
            {
                throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código NCM!");
            }
            NFeDataSet.SetCampo("NCM_I05=" + item.ItemDeEstoque.CodigoNcm);
            if (!string.IsNullOrEmpty(item.ItemDeEstoque.Cest))
            {
                NFeDataSet.SetCampo("CEST_I05c=" + item.ItemDeEstoque.Cest);
            }
            if (item.CodigoBeneficioFiscalUF != null) NFeDataSet.SetCampo("cBenef_I05f=" + item.CodigoBeneficioFiscalUF);
            if (!item.CfopSaida.HasValue)
            {
                throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem CFOP de saída!");
            }
            NFeDataSet.SetCampo($"CFOP_I08={item.CfopSaida}");
            NFeDataSet.SetCampo("uCom_I09=" + item.AbreviaturaDaUnidadeDeMedida);
            NFeDataSet.SetCampo("qCom_I10=" + item.Quantidade.ToString("0.####").Replace(",", "."));
            NFeDataSet.SetCampo("vUnCom_I10a=" + item.ValorUnitario.ToString("0.00########").Replace(",", "."));
            NFeDataSet.SetCampo("vProd_I11=" + item.ValorTotal.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("cEANTrib_I12=" + gtin);
            NFeDataSet.SetCampo("uTrib_I13=" + item.AbreviaturaDaUnidadeDeMedidaTributavel);
            NFeDataSet.SetCampo("qTrib_I14=" + item.QuantidadeTributavel.ToString("0.####").Replace(",", "."));
            NFeDataSet.SetCampo("vUnTrib_I14a=" + item.ValorUnitarioDeTributacao.ToString("0.00########").Replace(",", "."));
            NFeDataSet.SetCampo("indTot_I17b=1");
            // Freight, insurance, discount and other charges are written only when greater than
            // zero. Zero or negative values are left out.
            if (item.ValorFrete > 0) NFeDataSet.SetCampo("vFrete_I15=" + item.ValorFrete.ToString("0.00").Replace(",", "."));
            if (item.ValorSeguro > 0) NFeDataSet.SetCampo("vSeg_I16=" + item.ValorSeguro.ToString("0.00").Replace(",", "."));
            if (item.ValorDesconto > 0) NFeDataSet.SetCampo("vDesc_I17=" + item.ValorDesconto.ToString("0.00").Replace(",", "."));
            if (item.ValorOutrasDespesas > 0) NFeDataSet.SetCampo("vOutro_I17a=" + item.ValorOutrasDespesas.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vTotTrib_M02="+item.ValorDosTributos.ToString("0.00").Replace(",", "."));

            if (!string.IsNullOrWhiteSpace(item.ItemDeEstoque.CodigoAnp))
            {
                // The import indicator is "0" only when the origin is exactly "0", and "1"
                // otherwise. On a return the states swap: consumption is the issuer's state, and
                // the origin is the Left(2) of the client's IBGE code.
                var indicadorDeImportacao = item.ItemDeEstoque.OrigemMercadoria == "0" ? "0" : "1";
                var ufDeConsumo = nota.IsDevolucao ? inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.Sigla : cliente.Municipio.SiglaDoEstado;
                var codigoUfDeOrigem = !nota.IsDevolucao ? inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.CodigoIbge : cliente.Municipio.CodigoIBGE.Left(2);

                NFeDataSet.SetCampo("cProdANP_LA02=" + item.ItemDeEstoque.CodigoAnp);
                NFeDataSet.SetCampo("descANP_LA03=" + item.ItemDeEstoque.NomeAnp);
                NFeDataSet.SetCampo("UFCons_LA06=" + ufDeConsumo);

                // The LA18 origin group, with a fixed 100.00 share, is added only when the note is
                // not a return.
                if (!nota.IsDevolucao)
                {
                    NFeDataSet.IncluirParte("LA18");
                    NFeDataSet.SetCampo("indImport_LA19=" + indicadorDeImportacao);
                    NFeDataSet.SetCampo("cUFOrig_LA20=" + codigoUfDeOrigem);
                    NFeDataSet.SetCampo("pOrig_LA21=100.00");
                    NFeDataSet.SalvarParte("LA18");
                }
            }
        }

        /// <summary>
        /// Writes one DI group with its ADI subgroups from a declaration read from file. Null
        /// fields are skipped, and the values are copied as text without formatting. Each ADI is
        /// saved before the enclosing DI is saved, which keeps them nested. A null Adicoes makes
        /// the foreach throw NullReferenceException.
        /// </summary>
        private void CarregaDeclaracaoDeImportacaoDados(DeclaracaoDeImportacao declaracaoDeImportacao)
        {
            NFeDataSet.IncluirParte("DI");

            if (declaracaoDeImportacao.nDI != null) NFeDataSet.SetCampo("nDI_I19=" + declaracaoDeImportacao.nDI);
            if (declaracaoDeImportacao.dDI != null) NFeDataSet.SetCampo("dDI_I20=" + declaracaoDeImportacao.dDI);
            if (declaracaoDeImportacao.xLocDesemb != null) NFeDataSet.SetCampo("xLocDesemb_I21=" + declaracaoDeImportacao.xLocDesemb);
            if (declaracaoDeImportacao.UFDesemb != null) NFeDataSet.SetCampo("UFDesemb_I22=" + declaracaoDeImportacao.UFDesemb);
            if (declaracaoDeImportacao.dDesemb != null) NFeDataSet.SetCampo("dDesemb_I23=" + declaracaoDeImportacao.dDesemb);
            if (declaracaoDeImportacao.tpViaTransp != null) NFeDataSet.SetCampo("tpViaTransp_I23a=" + declaracaoDeImportacao.tpViaTransp);
            if (declaracaoDeImportacao.vAFRMM != null) NFeDataSet.SetCampo("vAFRMM_I23b=" + declaracaoDeImportacao.vAFRMM);
            if (declaracaoDeImportacao.tpIntermedio != null) NFeDataSet.SetCampo("tpIntermedio_I23c=" + declaracaoDeImportacao.tpIntermedio);
            if (declaracaoDeImportacao.CNPJ != null) NFeDataSet.SetCampo("CNPJ_I23d=" + declaracaoDeImportacao.CNPJ);
            if (declaracaoDeImportacao.UFTerceiro != null) NFeDataSet.SetCampo("UFTerceiro_I23e=" + declaracaoDeImportacao.UFTerceiro);
            if (declaracaoDeImportacao.cExportador != null) NFeDataSet.SetCampo("cExportador_I24=" + declaracaoDeImportacao.cExportador);

            foreach (var adicao in declaracaoDeImportacao.Adicoes)
            {
                NFeDataSet.IncluirParte("ADI");
                if (adicao.nAdicao != null) NFeDataSet.SetCampo("nAdicao_I26=" + adicao.nAdicao);
                if (adicao.nSeqAdic != null) NFeDataSet.SetCampo("nSeqAdic_I27=" + adicao.nSeqAdic);
                if (adicao.cFabricante != null) NFeDataSet.SetCampo("cFabricante_I28=" + adicao.cFabricante);
                if (adicao.vDescDI != null) NFeDataSet.SetCampo("vDescDI_I29=" + adicao.vDescDI);
                if (adicao.nDraw != null) NFeDataSet.SetCampo("nDraw_I29a=" + adicao.nDraw);
                NFeDataSet.SalvarParte("ADI");
            }

            NFeDataSet.SalvarParte("DI");
        }

        private void CarregaOrigemDados(NotaFiscalDeSaidaDTO.ItemDTO item, int numeroDoItem)
        {
            // The ?. also covers a missing ItemDeEstoque. Either case throws with the item number
            // and description.
            if (item.ItemDeEstoque?.OrigemMercadoria == null)
            {
                throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem origem da mercadoria!");
            }
            
            NFeDataSet.SetCampo("orig_N11=" + item.ItemDeEstoque.OrigemMercadoria);
        }

        private void CarregaIcmsDados(NotaFiscalDeSaidaDTO.ItemDTO item, int numeroDoItem, EmpresaDTO empresa)
        {
            // Regime Normal and Simples Nacional com exceção take the CST-based block, and Simples
            // Nacional takes the CSOSN block. Other regime codes match neither branch, and the
            // item gets no ICMS fields.
            if (empresa.CodigoRegimeTributario == Constants.VO.RegimeTributarioVO.RegimeNormal.Codigo ||
                empresa.CodigoRegimeTributario == Constants.VO.RegimeTributarioVO.SimplesNacionalComExcecao.Codigo)
            {
                CarregaIcmsRegimeNormalDados(item, numeroDoItem, empresa);
            }
            else if (empresa.CodigoRegimeTributario == Constants.VO.RegimeTributarioVO.SimplesNacional.Codigo)
            {
                CarregaIcmsSimplesNacionalDados(item, numeroDoItem);
            }
        }

        private void CarregaIcmsRegimeNormalDados(NotaFiscalDeSaidaDTO.ItemDTO item, int numeroDoItem, EmpresaDTO empresa)
        {
            // CST is required only under Regime Normal. Under Simples com exceção a null CST is
            // written as an empty CST_N12, and the switch below matches no case.
            if (item.CstIcms == null && empresa.CodigoRegimeTributario == Constants.VO.RegimeTributarioVO.RegimeNormal.Codigo)
            {
                throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código de situação tributária do ICMS!");
            }
            NFeDataSet.SetCampo("CST_N12=" + item.CstIcms);

            switch (item.CstIcms)
            {
                case "00":

                    if (item.ModalidadeBcIcms == null)
                    {
                        throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                    }

                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));
                    break;

                // Monophasic ICMS: the value is the taxable quantity times the ad rem rate,
                // rounded to 2 decimals. For example, 1000 × 1.2571 gives 1257.10. decimal.Round
                // uses banker's rounding by default, so 2.345 becomes 2.34.
                case "02":
                    var adRem = item.ItemDeEstoque?.AliquotaIcmsAdRem ?? 0;
                    var vIcms = decimal.Round(item.QuantidadeTributavel * adRem, 2);
                    NFeDataSet.SetCampo("qBCMono_N37a=" + item.QuantidadeTributavel.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("adRemICMS_N38=" + adRem.ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSMono_N39=" + vIcms.ToString("0.00").Replace(",", "."));
                    break;

                case "10":

                    if (item.ModalidadeBcIcms == null)
                    {
                        throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                    }

                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));

                    if (item.ModalidadeBcIcmsSt == null)
                    {
                        throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS ST!");
                    }

                    NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                    NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));

                    // pMVAST is added only for the MargemValorAgregado modality. IcmsService works
                    // it out from the item's ICMS base and ST base.
                    if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == Constants.VO.ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                    {
                        var mva = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                        NFeDataSet.SetCampo("pMVAST_N19=" + mva.ToString("0.00").Replace(",", "."));
                    }
                    break;

                case "20":

                    if (item.ModalidadeBcIcms == null)
                    {
                        throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                    }

                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("pRedBC_N14=" + item.PercReducaoBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));

                    if (item.ValorIcmsDesonerado != 0)
                    {
                        NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                    }
                    break;

                // Unlike CST 10, there is no null check on the ST modality here, so a null
                // modality is written as an empty modBCST.
                case "30":
                    NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                    NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));

                    if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == Constants.VO.ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                    {
                        var mva = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                        NFeDataSet.SetCampo("pMVAST_N19=" + mva.ToString("0.00").Replace(",", "."));
                    }

                    // For CST 30, exemption fields depend on a non-null reason, while CST 20 and
                    // 40 depend on a non-zero exempted value.
                    if (item.MotivoDesoneracaoIcms != null)
                    {
                        NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                        NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                    }
                    break;

                case "40":
                        
                    if (item.ValorIcmsDesonerado != 0)
                    {
                        NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                    }
                    break;

                case "51":

                    if (item.ModalidadeBcIcms != null)
                    {
                        NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    }

                    // "0.00##" keeps at least 2 and up to 4 decimals: 10 gives "10.00", and
                    // 33.3333 gives "33.3333".
                    NFeDataSet.SetCampo("pRedBC_N14=" + item.PercReducaoBcIcms.ToString("0.00##").Replace(",", "."));
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSOp_N16a=" + item.ValorIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pDif_N16b=" + item.PercDiferimentoIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSDif_N16c=" + item.ValorIcmsDiferido.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));

                    break;

                case "60":

                    // The effective base-reduction percentage is the part of the total that falls
                    // outside the ICMS base, divided by the total. For example, total 1000 and base
                    // 800 give 200 / 1000 x 100 = 20.00. A zero total gives 0 instead of dividing by
                    // zero.
                    var bcTotal = item.ValorTotal - item.ValorBcIcms;
                    var pRedBCEfet = item.ValorTotal == 0 ? 0 : decimal.Round((bcTotal / item.ValorTotal) * 100, 2);

                    // For CST 60 the substitute's ICMS and the retained ST value are written as
                    // 0.00. The effective fields reuse the item's own base, rate and due ICMS.
                    NFeDataSet.SetCampo("vBCSTRet_N26=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pST_N26a=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSSubstituto_N26b=" + 0.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pRedBCEfet_N34=" + pRedBCEfet.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSSTRet_N27=" + 0.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vBCEfet_N35=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSEfet_N36=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSEfet_N37=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));

                    break;

                case "61":

                    // CST 61 uses the same quantity × ad rem calculation and rounding as CST 02,
                    // written to the retained-monophasic fields.
                    var adRemRet = item.ItemDeEstoque?.AliquotaIcmsAdRem ?? 0;
                    var vIcmsRet = decimal.Round(item.QuantidadeTributavel * adRemRet, 2);
                    NFeDataSet.SetCampo("qBCMonoRet_N43a=" + item.QuantidadeTributavel.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("adRemICMSRet_N44=" + adRemRet.ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSMonoRet_N45=" + vIcmsRet.ToString("0.00").Replace(",", "."));

                    break;

                case "70":
                    // For CST 70, pRedBC is worked out like CST 60's effective reduction but
                    // rounded to whole units. For example, total 1000 and base 666.67 give 33.333,
                    // rounded to 33 and written as "33.00".
                    bcTotal = item.ValorTotal - item.ValorBcIcms;
                    pRedBCEfet = item.ValorTotal == 0 ? 0 : decimal.Round((bcTotal / item.ValorTotal) * 100);

                    if (item.ModalidadeBcIcms != null)
                    {
                        NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    }
                    
                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("pRedBC_N14=" + pRedBCEfet.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));

                    // The ST modality is checked only after the own-ICMS fields are written, so a
                    // failure here leaves them in the dataset.
                    if (item.ModalidadeBcIcmsSt == null)
                    {
                        throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS ST!");
                    }

                    NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                    NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));

                    if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == Constants.VO.ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                    {
                        var mva = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                        NFeDataSet.SetCampo("pMVAST_N19=" + mva.ToString("0.00").Replace(",", "."));
                    }

                    // Here exemption depends on a reason that is not blank, which is a different
                    // test from the one used for CST 20, 30 and 40.
                    if (!string.IsNullOrWhiteSpace(item.MotivoDesoneracaoIcms))
                    {
                        NFeDataSet.SetCampo("vICMSDESON_N28a=" + item.ValorIcmsDesonerado.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("motDesICMS_N28=" + item.MotivoDesoneracaoIcms);
                    }
                    break;

                case "90":

                    if (item.ModalidadeBcIcms == null)
                    {
                        throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS!");
                    }

                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));

                    // For CST 90 the ST fields are written only when the ST value is positive, so
                    // a CST 90 item without ST carries only its own ICMS.
                    if (item.ValorIcmsSt > 0)
                    {
                        NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                        NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));

                        if (item.ModalidadeBcIcmsSt != null && item.ModalidadeBcIcmsSt == Constants.VO.ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                        {
                            var mva = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                            NFeDataSet.SetCampo("pMVAST_N19=" + mva.ToString("0.00").Replace(",", "."));
                        }                            
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the CSOSN, then the fields each code needs. 900 carries full ICMS and ST and
        /// requires an ST modality. 201 writes zero ST fields, 101 writes a zero credit, and 500
        /// writes zero retained values. The listed codes from 102 to 400 add nothing, and an
        /// unlisted CSOSN is written alone.
        /// </summary>
        private void CarregaIcmsSimplesNacionalDados(NotaFiscalDeSaidaDTO.ItemDTO item, int numeroDoItem)
        {
            NFeDataSet.SetCampo("CSOSN_N12a=" + item.Csosn);

            switch (item.Csosn)
            {
                case "900":
                    NFeDataSet.SetCampo("modBC_N13=" + item.ModalidadeBcIcms);
                    NFeDataSet.SetCampo("pRedBC_N14=" + item.PercReducaoBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vBC_N15=" + item.ValorBcIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMS_N16=" + item.AliquotaIcms.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMS_N17=" + item.ValorIcmsDevido.ToString("0.00").Replace(",", "."));

                    if (item.ModalidadeBcIcmsSt == null)
                    {
                        throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem modalidade de determinação da base de cálculo do ICMS ST!");
                    }

                    NFeDataSet.SetCampo("modBCST_N18=" + item.ModalidadeBcIcmsSt);
                    NFeDataSet.SetCampo("vBCST_N21=" + item.ValorBcIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSST_N22=" + item.AliquotaIcmsSt.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSST_N23=" + item.ValorIcmsSt.ToString("0.00").Replace(",", "."));

                    if (item.ModalidadeBcIcmsSt != null &&
                        item.ModalidadeBcIcmsSt == Constants.VO.ModalidadeBcIcmsStVO.MargemValorAgregado.Codigo)
                    {
                        var mva = icmsService.CalculaPercentualDeMargemDeValorAgregado(item.ValorBcIcms, item.ValorBcIcmsSt);
                        NFeDataSet.SetCampo("pMVAST_N19=" + mva.ToString("0.00").Replace(",", "."));
                    }
                    break;
                case "102":
                case "103":
                case "300":
                case "400":
                case "202":
                case "203":
                    break;
                case "201":
                    NFeDataSet.SetCampo("modBCST_N18=0");
                    NFeDataSet.SetCampo("pMVAST_N19=0");
                    NFeDataSet.SetCampo("pRedBCST_N20=0");
                    NFeDataSet.SetCampo("vBCST_N21=0");
                    NFeDataSet.SetCampo("pICMSST_N22=0");
                    NFeDataSet.SetCampo("vICMSST_N23=0");
                    break;
                case "101":
                    NFeDataSet.SetCampo("pCredSN_N29=0");
                    NFeDataSet.SetCampo("vCredICMSSN_N30=0");
                    break;
                case "500":
                    NFeDataSet.SetCampo("vBCSTRet_N26=0.00");
                    NFeDataSet.SetCampo("pST_N26a=0.00");
                    NFeDataSet.SetCampo("vICMSSubstituto_N26b=0.00");
                    NFeDataSet.SetCampo("vICMSSTRet_N27=0.00");
                    break;
            }
        }

        /// <summary>
        /// IPI is written only when both the CST and the enquadramento code are present. The base
        /// is the item's total value, and the rate is printed with four decimals (5 gives
        /// "5.0000").
        /// </summary>
        private void CarregaIpiDados(NotaFiscalDeSaidaDTO.ItemDTO item)
        {
            if (string.IsNullOrWhiteSpace(item.CstIpi) || string.IsNullOrWhiteSpace(item.CEnqIpi))
            {
                return;
            }

            NFeDataSet.SetCampo("cEnq_O06=" + item.CEnqIpi);
            NFeDataSet.SetCampo("CST_O09=" + item.CstIpi);
            NFeDataSet.SetCampo("vBC_O10=" + item.ValorTotal.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("pIPI_O13=" + item.AliquotaIpi.ToString("0.0000").Replace(",", "."));
            NFeDataSet.SetCampo("vIPI_O14=" + item.ValorIpi.ToString("0.00").Replace(",", "."));
        }

        /// <summary>
        /// Import tax fields are copied as text from the declaration when not null. No formatting
        /// or point conversion is applied to them here.
        /// </summary>
        private void CarregaImpostoDeImportacaoDados(DeclaracaoDeImportacao declaracaoDeImportacao)
        {
            if (declaracaoDeImportacao.Imposto.vBC != null)
            {
                NFeDataSet.SetCampo("vBC_P02=" + declaracaoDeImportacao.Imposto.vBC);
            }
            if (declaracaoDeImportacao.Imposto.vDespAdu != null)
            {
                NFeDataSet.SetCampo("vDespAdu_P03=" + declaracaoDeImportacao.Imposto.vDespAdu);
            }
            if (declaracaoDeImportacao.Imposto.vII != null)
            {
                NFeDataSet.SetCampo("vII_P04=" + declaracaoDeImportacao.Imposto.vII);
            }
            if (declaracaoDeImportacao.Imposto.vIOF != null)
            {
                NFeDataSet.SetCampo("vIOF_P05=" + declaracaoDeImportacao.Imposto.vIOF);
            }
        }

        /// <summary>
        /// CST is required. 01, 02 and the default write base, rate and value as percentages. 03
        /// writes quantity and a per-unit rate. 04 to 09 write the CST alone.
        /// </summary>
        private void CarregaPisDados(NotaFiscalDeSaidaDTO.ItemDTO item, int numeroDoItem)
        {
            if (item.CstPis == null)
            {
                throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código de situação tributária do PIS!");
            }

            switch (item.CstPis)
            {
                case "01":
                case "02":

                    NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                    NFeDataSet.SetCampo("vBC_Q07=" + item.ValorBcPis.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pPIS_Q08=" + item.AliquotaPis.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                    break;
                case "03":

                    // For CST 03 the per-unit rate is worked back from the PIS value over the
                    // quantity. For example, 12.50 / 100 gives 0.1250, which is printed with up to
                    // four decimals as 0.125. Zero quantity gives 0.
                    var aliquotaPorUnidade = item.Quantidade == 0 ? 0 : decimal.Round(item.ValorPis / item.Quantidade, 4);
                    NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                    NFeDataSet.SetCampo("qBCProd_Q10=" + item.Quantidade.ToString("0.####").Replace(",", "."));
                    NFeDataSet.SetCampo("vAliqProd_Q11=" + aliquotaPorUnidade.ToString("0.####").Replace(",", "."));
                    NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                    break;
                case "04":
                case "05":
                case "06":
                case "07":
                case "08":
                case "09":
                    NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                    break;
                default:
                    NFeDataSet.SetCampo("CST_Q06=" + item.CstPis);
                    NFeDataSet.SetCampo("vBC_Q07=" + item.ValorBcPis.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pPIS_Q08=" + item.AliquotaPis.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vPIS_Q09=" + item.ValorPis.ToString("0.00").Replace(",", "."));
                    break;
            }
        }

        private void CarregaPisStDados(NotaFiscalDeSaidaDTO.ItemDTO item)
        {
            // PIS ST is written whenever its value is not zero, including a negative value.
            if (item.ValorPisSt != 0)
            {
                NFeDataSet.SetCampo("vBC_R02=" + item.ValorBcPisSt.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("pPIS_R03=" + item.AliquotaPisSt.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vPIS_R06=" + item.ValorPisSt.ToString("0.00").Replace(",", "."));
            }
        }

        /// <summary>
        /// Same structure as CarregaPisDados for COFINS, with the same CST grouping and the same
        /// exception when the CST is missing.
        /// </summary>
        private void CarregaCofinsDados(NotaFiscalDeSaidaDTO.ItemDTO item, int numeroDoItem)
        {
            if (item.CstCofins == null)
            {
                throw new Exception($"Item {numeroDoItem} - {item.Especificacoes} sem código de situação tributária da COFINS!");
            }

            switch (item.CstCofins)
            {
                case "01":
                case "02":

                    NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                    NFeDataSet.SetCampo("vBC_S07=" + item.ValorBcCofins.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pCOFINS_S08=" + item.AliquotaCofins.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                    break;
                case "03":

                    // Same per-unit derivation as PIS, printed with up to four decimals too: 12.50
                    // / 100 shows as 0.125.
                    var aliquotaPorUnidade = item.Quantidade == 0 ? 0 : decimal.Round(item.ValorCofins / item.Quantidade, 4);
                    NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                    NFeDataSet.SetCampo("qBCProd_S09=" + item.Quantidade.ToString("0.####").Replace(",", "."));
                    NFeDataSet.SetCampo("vAliqProd_S10=" + aliquotaPorUnidade.ToString("0.####").Replace(",", "."));
                    NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                    break;
                case "04":
                case "05":
                case "06":
                case "07":
                case "08":
                case "09":
                    NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                    break;
                default:
                    NFeDataSet.SetCampo("CST_S06=" + item.CstCofins);
                    NFeDataSet.SetCampo("vBC_S07=" + item.ValorBcCofins.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pCOFINS_S08=" + item.AliquotaCofins.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vCOFINS_S11=" + item.ValorCofins.ToString("0.00").Replace(",", "."));
                    break;
            }
        }

        private void CarregaCofinsStDados(NotaFiscalDeSaidaDTO.ItemDTO item)
        {
            // COFINS ST is written whenever its value is not zero, as for PIS ST.
            if (item.ValorCofinsSt != 0)
            {
                NFeDataSet.SetCampo("vBC_T02=" + item.ValorBcCofinsSt.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("pCOFINS_T03=" + item.AliquotaCofinsSt.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vCOFINS_T06=" + item.ValorCofinsSt.ToString("0.00").Replace(",", "."));
            }
        }

        //
        // Preenche os dados especiais de ICMS interestadual
        //
        private void CarregaIcmsInterestadualDados(NotaFiscalDeSaidaDTO.ItemDTO item, NotaFiscalDeSaidaDTO nota, ClienteFornecedorDTO cliente, InscricaoEstadualDTO inscricaoEstadualDoEmitente, EmpresaDTO empresa)
        {
            // This compares state initials, while idDest compares IBGE code prefixes. The
            // destination-state ICMS group is written only for an interstate note from a company
            // outside Simples Nacional, to a final consumer (value 1) who is not an ICMS
            // contributor. FCP is sent as zero, and 100% of the share goes to the destination
            // state.
            var operacaoInterestadual = cliente.Municipio.SiglaDoEstado != inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.Sigla;
            var empresaSimplesNacional = empresa.CodigoRegimeTributario == Constants.VO.RegimeTributarioVO.SimplesNacional.Codigo;

            if (operacaoInterestadual && !empresaSimplesNacional)
            {
                if (nota.IsConsumidorFinal.HasValue && nota.IsConsumidorFinal.Value == 1 && cliente.IsNaoContribuinteInscricaoEstadual)
                {
                    NFeDataSet.SetCampo("vBCUFDest_NA03=" + item.ValorBcIcmsUfDestino.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vBCFCPUFDest_NA04=" + 0.00.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pFCPUFDest_NA05=" + 0.00.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSUFDest_NA07=" + item.AliquotaIcmsUfDestino.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSInter_NA09=" + item.AliquotaIcmsInterestadual.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pICMSInterPart_NA11=100.00");
                    NFeDataSet.SetCampo("vFCPUFDest_NA13=" + 0.00.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSUFDest_NA15=" + item.ValorIcmsUfDestino.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("vICMSUFRemet_NA17=" + 0.00.ToString("0.00").Replace(",", "."));
                }
            }
        }

        //
        // Preenche os dados do IS
        //
        private void CarregaIsDados(NotaFiscalDeSaidaDTO.ItemDTO item)
        {
            // Comparing with true means only an explicit true enables the group. The .Value reads
            // throw InvalidOperationException if a nullable amount is missing, so those values
            // must all be set whenever the Is object exists.
            if (Facilities.Caches.Cache.ParametroDeSistemaCache.ValorDeParametroAsBool("IBS_CBS_HABILITADO_NFE") == true) {
                if (item.IbsCbsIs?.Is != null) {
                    NFeDataSet.SetCampo("CSTIS_UB02=" + item.IbsCbsIs.Is.SituacaoTributaria.Cst);
                    NFeDataSet.SetCampo("cClassTribIS_UB03=" + item.IbsCbsIs.Is.ClasseTributaria.Codigo);
                    NFeDataSet.SetCampo("vBCIS_UB05=" + item.IbsCbsIs.Is.ValorBcIs.Value.ToString("0.00").Replace(",", "."));
                    NFeDataSet.SetCampo("pIS_UB06=" + item.IbsCbsIs.Is.AliquotaIs.Value.ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("pISEspec_UB07=" + item.IbsCbsIs?.Is.AliquotaIsEspecifica.Value.ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("uTrib_UB09=" + item.IbsCbsIs?.Is.UTribIs);
                    NFeDataSet.SetCampo("qTrib_UB10=" + item.IbsCbsIs.Is.QuantidadeTributavelIs.Value.ToString("0.0000").Replace(",", "."));
                    NFeDataSet.SetCampo("vIS_UB11=" + item.IbsCbsIs.Is.ValorIs.Value.ToString("0.00").Replace(",", "."));
                }
            }
        }

        //
        // Preenche os dados do IBS e CBS (IbsCbsIs)
        //
        private void CarregaIbsCbsDados(NotaFiscalDeSaidaDTO.ItemDTO item)
        {
            // Writes the IBS/CBS group when the system switch is on and the item carries it. The
            // general regime fields (state IBS, municipal IBS and CBS, each with optional
            // deferral, refund and rate reduction) are written only when the tax situation is
            // IsIbsCbs. Presumed credit, monophasic, credit transfer and ZFM credit follow
            // separately, and each depends on its own object or flag.
            if (Facilities.Caches.Cache.ParametroDeSistemaCache.ValorDeParametroAsBool("IBS_CBS_HABILITADO_NFE") == true) {
                if (item.IbsCbsIs?.IbsCbs != null) {
                    NFeDataSet.SetCampo("CST_UB13=" + item.IbsCbsIs.IbsCbs.SituacaoTributaria.Cst);
                    NFeDataSet.SetCampo("cClassTrib_UB14=" + item.IbsCbsIs.IbsCbs.ClasseTributaria.Codigo);

                    if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral != null && item.IbsCbsIs.IbsCbs.SituacaoTributaria.IsIbsCbs) {
                        NFeDataSet.SetCampo("vBC_UB16=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.ValorBcIbsCbs.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pIBSUF_UB18=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.Aliquota.ToString("0.0000").Replace(",", "."));

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.Diferido != null) {
                            NFeDataSet.SetCampo("pDif_UB22=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.Diferido.PercDiferimento.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vDif_UB23=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.Diferido.ValorDiferimento.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.ValorDevolucaoTributo != null) {
                            NFeDataSet.SetCampo("vDevTrib_UB25=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.ValorDevolucaoTributo.Value.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.ReducaoDeAliquota != null) {
                            NFeDataSet.SetCampo("pRedAliq_UB27=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.ReducaoDeAliquota.PercReducaoAliquota.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("pAliqEfet_UB28=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.ReducaoDeAliquota.AliquotaEfetiva.ToString("0.0000").Replace(",", "."));
                        }

                        NFeDataSet.SetCampo("vIBSUF_UB35=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDaUF.ValorTributo.Value.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pIBSMun_UB37=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.Aliquota.ToString("0.0000").Replace(",", "."));

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.Diferido != null) {
                            NFeDataSet.SetCampo("pDif_UB41=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.Diferido.PercDiferimento.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vDif_UB42=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.Diferido.ValorDiferimento.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.ValorDevolucaoTributo != null) {
                            NFeDataSet.SetCampo("vDevTrib_UB44=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.ValorDevolucaoTributo.Value.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.ReducaoDeAliquota != null) {
                            NFeDataSet.SetCampo("pRedAliq_UB46=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.ReducaoDeAliquota.PercReducaoAliquota.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("pAliqEfet_UB47=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.ReducaoDeAliquota.AliquotaEfetiva.ToString("0.0000").Replace(",", "."));
                        }

                        NFeDataSet.SetCampo("vIBSMun_UB54=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.IbsDoMunicipio.ValorTributo.Value.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vIBS_UB54a=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.ValorIbs.Value.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("pCBS_UB56=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.Aliquota.ToString("0.0000").Replace(",", "."));

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.Diferido != null) {
                            NFeDataSet.SetCampo("pDif_UB60=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.Diferido.PercDiferimento.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vDif_UB61=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.Diferido.ValorDiferimento.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.ValorDevolucaoTributo != null) {
                            NFeDataSet.SetCampo("vDevTrib_UB63=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.ValorDevolucaoTributo.Value.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.ReducaoDeAliquota != null) {
                            NFeDataSet.SetCampo("pRedAliq_UB65=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.ReducaoDeAliquota.PercReducaoAliquota.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("pAliqEfet_UB66=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.ReducaoDeAliquota.AliquotaEfetiva.ToString("0.0000").Replace(",", "."));
                        }

                        NFeDataSet.SetCampo("vCBS_UB67=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.Cbs.ValorTributo.Value.ToString("0.00").Replace(",", "."));

                        // The regular-taxation situation and class are looked up by id in the
                        // local cache. A miss gives empty text through ?., while the rates and
                        // values use .Value and must be set.
                        if (item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular != null) {
                            var situacaoTributaria = Facilities.Caches.CacheLocal.SituacoesTributarias.FirstOrDefault(s => s.Id == item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular.IdSituacaoTributaria);
                            var classeTributaria = Facilities.Caches.CacheLocal.ClassesTributarias.FirstOrDefault(s => s.Id == item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular.IdClasseTributaria);

                            NFeDataSet.SetCampo("CSTReg_UB69=" + situacaoTributaria?.Cst);
                            NFeDataSet.SetCampo("cClassTribReg_UB70=" + classeTributaria?.Codigo);
                            NFeDataSet.SetCampo("pAliqEfetRegIBSUF_UB71=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular.AliquotaIbsUf.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vTribRegIBSUF_UB72=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular.ValorIbsUf.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pAliqEfetRegIBSMun_UB72a=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular.AliquotaIbsMunicipio.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vTribRegIBSMun_UB72b=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular.ValorIbsMunicipio.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pAliqEfetRegCBS_UB72c=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular.AliquotaCbs.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vTribRegCBS_UB72d=" + item.IbsCbsIs.IbsCbs.IbsCbsRegimeGeral.TributacaoRegular.ValorCbs.Value.ToString("0.00").Replace(",", "."));
                        }
                    }

                    if (item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao != null) {
                        NFeDataSet.SetCampo("vBCCredPres_UB121=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.ValorBaseDeCalculo.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("cCredPres_UB122=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.Codigo);

                        // The presumed-credit amounts use GetValueOrDefault, so a missing
                        // percentage or value is written as 0.0000 or 0.00 instead of throwing.
                        if (item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.CreditoPresumidoIbs != null) {
                            NFeDataSet.SetCampo("pCredPres_UB124=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.CreditoPresumidoIbs.PercentagemCredito.GetValueOrDefault().ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vCredPres_UB125=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.CreditoPresumidoIbs.ValorCredito.GetValueOrDefault().ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vCredPresCondSus_UB126=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.CreditoPresumidoIbs.ValorCreditoCondicaoSuspensiva.GetValueOrDefault().ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.CreditoPresumidoCbs != null) {
                            NFeDataSet.SetCampo("pCredPres_UB128=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.CreditoPresumidoCbs.PercentagemCredito.GetValueOrDefault().ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vCredPres_UB129=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.CreditoPresumidoCbs.ValorCredito.GetValueOrDefault().ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vCredPresCondSus_UB130=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoOperacao.CreditoPresumidoCbs.ValorCreditoCondicaoSuspensiva.GetValueOrDefault().ToString("0.00").Replace(",", "."));
                        }
                    }

                    if (item.IbsCbsIs.IbsCbs.IbsCbsMonofasico != null) {
                        if (item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoPadrao != null) {
                            NFeDataSet.SetCampo("qBCMono_UB85=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoPadrao.QuantidadeTributada.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("adRemIBS_UB86=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoPadrao.AliquotaIbs.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("adRemCBS_UB87=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoPadrao.AliquotaCbs.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vIBSMono_UB88=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoPadrao.ValorIbs.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("vCBSMono_UB89=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoPadrao.ValorCbs.Value.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoSujeitoARetencao != null) {
                            NFeDataSet.SetCampo("qBCMonoReten_UB91=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoSujeitoARetencao.QuantidadeTributada.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("adRemIBSReten_UB92=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoSujeitoARetencao.AliquotaIbs.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vIBSMonoReten_UB93=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoSujeitoARetencao.ValorIbs.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("adRemCBSReten_UB93a=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoSujeitoARetencao.AliquotaCbs.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vCBSMonoReten_UB93b=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoSujeitoARetencao.ValorCbs.Value.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoRetidoAnteriormente != null) {
                            NFeDataSet.SetCampo("qBCMonoRet_UB95=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoRetidoAnteriormente.QuantidadeTributada.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("adRemIBSRet_UB96=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoRetidoAnteriormente.AliquotaIbs.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vIBSMonoRet_UB97=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoRetidoAnteriormente.ValorIbs.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("adRemCBSRet_UB98=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoRetidoAnteriormente.AliquotaCbs.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vCBSMonoRet_UB98a=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoRetidoAnteriormente.ValorCbs.Value.ToString("0.00").Replace(",", "."));
                        }

                        if (item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoDiferido != null) {
                            NFeDataSet.SetCampo("pDifIBS_UB100=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoDiferido.AliquotaIbs.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vIBSMonoDif_UB101=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoDiferido.ValorIbs.Value.ToString("0.00").Replace(",", "."));
                            NFeDataSet.SetCampo("pDifCBS_UB102=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoDiferido.AliquotaCbs.Value.ToString("0.0000").Replace(",", "."));
                            NFeDataSet.SetCampo("vCBSMonoDif_UB103=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.IbsCbsMonofasicoDiferido.ValorCbs.Value.ToString("0.00").Replace(",", "."));
                        }

                        // The item's monophasic totals are written whenever the monophasic object
                        // exists, even if none of its four subgroups is present.
                        NFeDataSet.SetCampo("vTotIBSMonoItem_UB104=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.TotalIbsMonofasico.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vTotCBSMonoItem_UB105=" + item.IbsCbsIs.IbsCbs.IbsCbsMonofasico.TotalCbsMonofasico.ToString("0.00").Replace(",", "."));
                    }

                    // Transfer and ZFM credit are chosen by flags on the tax situation. Their
                    // objects are read without null checks, so they must exist when the flag is
                    // set.
                    if (item.IbsCbsIs.IbsCbs.SituacaoTributaria.IsTransfCred) {
                        NFeDataSet.SetCampo("vIBS_UB107=" + item.IbsCbsIs.IbsCbs.TransferenciaDeCredito.ValorIbs.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vCBS_UB108=" + item.IbsCbsIs.IbsCbs.TransferenciaDeCredito.ValorCbs.ToString("0.00").Replace(",", "."));
                    }

                    if (item.IbsCbsIs.IbsCbs.SituacaoTributaria.IsCredPresIBSZFM) {
                        NFeDataSet.SetCampo("tpCredPresIBSZFM_UB133=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoIbsZfm.Tipo);
                        NFeDataSet.SetCampo("vCredPresIBSZFM_UB134=" + item.IbsCbsIs.IbsCbs.CreditoPresumidoIbsZfm.Valor.ToString("0.00").Replace(",", "."));
                    }
                }
            }
        }

        /// <summary>
        /// Writes the note totals from the item DTOs. vNF is the sum of ValorLiquido. When the
        /// declaration list is null, the note total is vNF plus ST (excluding CST 60) minus
        /// exempted ICMS. For example, 1000 + 50 − 20 = 1030. When the import file exists, the note
        /// total is 1000 and the sum of the declarations' II goes into vII.
        /// </summary>
        private void CarregaTotalNotaGeralDados(List<NotaFiscalDeSaidaDTO.ItemDTO> itens, NotaFiscalDeSaidaDTO nota, ClienteFornecedorDTO cliente, InscricaoEstadualDTO inscricaoEstadualDoEmitente, List<DeclaracaoDeImportacao> declaracoesDeImportacao)
        {
            var vNF = itens.Sum(i => i.ValorLiquido);
            var vST = itens.Where(i => i.CstIcms != "60").Sum(i => i.ValorIcmsSt);
            var vIcmsDeson = itens.Sum(i => i.ValorIcmsDesonerado);

            // Each declaration's vII text is turned into a decimal with ToDecimal("."). A missing
            // or empty list gives 0.
            var vII = declaracoesDeImportacao == null || !declaracoesDeImportacao.Any() ? 0 : declaracoesDeImportacao.Sum(dv => dv.Imposto.vII.ToDecimal("."));

            var vProdTot = vNF + vST - vIcmsDeson;

            var vNFTot = declaracoesDeImportacao == null ? vProdTot : vNF;

            NFeDataSet.SetCampo("vBC_W03=" + itens.Sum(i => i.ValorBcIcms).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vICMS_W04=" + itens.Sum(i => i.ValorIcmsDevido).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vICMSDeson_W04a=" + itens.Sum(i => i.ValorIcmsDesonerado).ToString("0.00").Replace(",", "."));
            // The interpolated double zero prints as "0", so these fixed fields are sent as "0"
            // rather than "0.00".
            NFeDataSet.SetCampo($"vFCP_W04h={0d}");
            // An item is left out of the ST base only when its CST is "60" and it has no CSOSN.
            // Items with a null CST are still counted.
            NFeDataSet.SetCampo("vBCST_W05=" + itens.Where(i => i.CstIcms != "60" || i.Csosn != null).Sum(i => i.ValorBcIcmsSt).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vST_W06=" + vST.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo($"vFCPST_W06a={0d}");
            NFeDataSet.SetCampo($"vFCPSTRet_W06b={0d}");

            // Inclui o tipo 2 (tributação monofásica)
            var itensMonofasico02 = nota.Itens.Where(i => i.CstIcms == Constants.VO.CstIcmsVO.TributacaoMonofasica02.Codigo).ToList();
            if (itensMonofasico02.Any())
            {
                decimal qBCMonoTot = 0;
                decimal vICMSMonoTot = 0;

                foreach (var itemMonofasico in itensMonofasico02)
                {
                    var adRem = itemMonofasico.ItemDeEstoque?.AliquotaIcmsAdRem ?? 0;
                    qBCMonoTot += itemMonofasico.QuantidadeTributavel;
                    vICMSMonoTot += decimal.Round(itemMonofasico.QuantidadeTributavel * adRem, 2);
                }

                NFeDataSet.SetCampo("qBCMono_W06b1=" + qBCMonoTot.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vICMSMono_W06c=" + vICMSMonoTot.ToString("0.00").Replace(",", "."));
            }

            // Inclui o tipo 61 (tributação monofásica)
            var itensMonofasico61 = nota.Itens.Where(i => i.CstIcms == Constants.VO.CstIcmsVO.TributacaoMonofasica61.Codigo).ToList();
            if (itensMonofasico61.Any())
            {
                decimal qBCMonoTot = 0;
                decimal vICMSMonoTot = 0;

                foreach (var itemMonofasico in itensMonofasico61)
                {
                    var adRem = itemMonofasico.ItemDeEstoque?.AliquotaIcmsAdRem ?? 0;
                    qBCMonoTot += itemMonofasico.QuantidadeTributavel;
                    vICMSMonoTot += decimal.Round(itemMonofasico.QuantidadeTributavel * adRem, 2);
                }

                NFeDataSet.SetCampo("qBCMonoRet_W06d1=" + qBCMonoTot.ToString("0.00").Replace(",", "."));
                NFeDataSet.SetCampo("vICMSMonoRet_W06e=" + vICMSMonoTot.ToString("0.00").Replace(",", "."));
            }

            NFeDataSet.SetCampo("vProd_W07=" + itens.Sum(i => i.ValorTotal).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vFrete_W08=" + itens.Sum(i => i.ValorFrete).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vSeg_W09=" + itens.Sum(i => i.ValorSeguro).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vDesc_W10=" + itens.Sum(i => i.ValorDesconto).ToString("0.00").Replace(",", "."));
            // The format is applied inside the interpolation, then the comma is swapped for a
            // point, as with the other amounts.
            NFeDataSet.SetCampo($"vII_W11={vII:0.00}".Replace(",", "."));
            NFeDataSet.SetCampo("vIPI_W12=" + itens.Sum(i => i.ValorIpi).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo($"vIPIDevol_W12a={0d}");
            NFeDataSet.SetCampo("vPIS_W13=" + itens.Sum(i => i.ValorPis).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vCOFINS_W14=" + itens.Sum(i => i.ValorCofins).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vOutro_W15=" + itens.Sum(i => i.ValorOutrasDespesas).ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vNF_W16=" + vNFTot.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo("vTotTrib_W16a=" + itens.Sum(i => i.ValorDosTributos).ToString("0.00").Replace(",", "."));

            // For an interstate sale to a non-contributor final consumer, this writes an estimate
            // of 8.5% of vNF (1000 gives 85.00) as vICMSUFDest. CarregaNota calls
            // CarregaTotalIcmsUfDestinoDados next, which writes the same three fields from the
            // item sums.
            if (cliente.Municipio.SiglaDoEstado != inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.Sigla && cliente.IsNaoContribuinteInscricaoEstadual)
            {
                if (nota.IsConsumidorFinal.HasValue)
                {
                    if (nota.IsConsumidorFinal.Value == 1 && cliente.IsNaoContribuinteInscricaoEstadual)
                    {
                        var percentualInterToInter = 8.5M;
                        var vICMSUFDest = vNF * (percentualInterToInter / 100M);
                        NFeDataSet.SetCampo("vFCPUFDest_W04c=" + 0.00.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vICMSUFDest_W04e=" + vICMSUFDest.ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vICMSUFRemet_W04g=" + 0.00.ToString("0.00").Replace(",", "."));
                    }
                }
            }

            //
            // Totais de IBS/CBS
            //
            if (Facilities.Caches.Cache.ParametroDeSistemaCache.ValorDeParametroAsBool("IBS_CBS_HABILITADO_NFE") == true) {
                if (nota.IsPossuiIbsCbs) {
                    if (nota.Itens.Any(i => i.IbsCbsIs.IbsCbs.SituacaoTributaria.IsIbsCbs)) {
                        NFeDataSet.SetCampo("vBCIBSCBS_W35=" + nota.IBSCBSTot.VBCIBSCBS.ToString("0.00").Replace(",", "."));
                    }
                    else {
                        NFeDataSet.SetCampo("vBCIBSCBS_W35=" + 0M.ToString("0.00").Replace(",", "."));
                    }

                    NFeDataSet.SetCampo($"vDif_W38={nota.IBSCBSTot.GIBS.GIBSUF.VDif.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vDevTrib_W39={nota.IBSCBSTot.GIBS.GIBSUF.VDevTrib.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vIBSUF_W41={nota.IBSCBSTot.GIBS.GIBSUF.VIBSUF.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vDif_W43={nota.IBSCBSTot.GIBS.GIBSMun.VDif.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vDevTrib_W44={nota.IBSCBSTot.GIBS.GIBSMun.VDevTrib.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vIBSMun_W46={nota.IBSCBSTot.GIBS.GIBSMun.VIBSMun.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vIBS_W47={nota.IBSCBSTot.GIBS.VIBS.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vCredPres_W48={nota.IBSCBSTot.GIBS.VCredPres.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vCredPresCondSus_W49={nota.IBSCBSTot.GIBS.VCredPresCondSus.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vDif_W53={nota.IBSCBSTot.GCBS.VDif.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vDevTrib_W54={nota.IBSCBSTot.GCBS.VDevTrib.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vCBS_W56={nota.IBSCBSTot.GCBS.VCBS.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vCredPres_W56a={nota.IBSCBSTot.GCBS.VCredPres.ToString("0.00").Replace(",",".")}");
                    NFeDataSet.SetCampo($"vCredPresCondSus_W56b={nota.IBSCBSTot.GCBS.VCredPresCondSus.ToString("0.00").Replace(",",".")}");
                }
            }
        }

        /// <summary>
        /// Writes the destination-state ICMS totals as the sum of the items' ValorIcmsUfDestino.
        /// The conditions match the per-item group: a different state, final consumer 1 and a
        /// non-contributor client.
        /// </summary>
        private void CarregaTotalIcmsUfDestinoDados(NotaFiscalDeSaidaDTO nota, ClienteFornecedorDTO cliente, InscricaoEstadualDTO inscricaoEstadualDoEmitente)
        {
            if (cliente.Municipio.SiglaDoEstado != inscricaoEstadualDoEmitente.Endereco.Municipio.UnidadeDaFederacao.Sigla)
            {
                if (nota.IsConsumidorFinal.HasValue)
                {
                    if (nota.IsConsumidorFinal.Value == 1 && cliente.IsNaoContribuinteInscricaoEstadual)
                    {
                        NFeDataSet.SetCampo("vFCPUFDest_W04c=0.00");
                        NFeDataSet.SetCampo("vICMSUFDest_W04e=" + nota.Itens.Sum(i => i.ValorIcmsUfDestino).ToString("0.00").Replace(",", "."));
                        NFeDataSet.SetCampo("vICMSUFRemet_W04g=0.00");
                    }
                }
            }
        }

        /// <summary>
        /// modFrete is required. When there is no transport, nothing more is written. Otherwise the
        /// carrier fields are optional, and the address is written only when both street and number
        /// exist. Hyphens are removed from plates, so "ABC-1234" becomes "ABC1234".
        /// </summary>
        private void CarregaTransportadoraDados(NotaFiscalDeSaidaDTO nota, ClienteFornecedorDTO transportadora)
        {
            if (nota.ModalidadeFrete == null)
            {
                throw new Exception("Modalidade de transporte não informada!");
            }

            NFeDataSet.SetCampo($"modFrete_X02={nota.ModalidadeFrete.Value}");

            if (nota.ModalidadeFrete == Constants.VO.ModalidadeFreteVO.SemOcorrenciaDeTransporte.Codigo)
            {
                return;
            }

            if (transportadora != null)
            {
                NFeDataSet.SetCampo(transportadora.Juridica ? "CNPJ_X04=" + transportadora.Cnpj : "CPF_X05=" + transportadora.Cpf);
                NFeDataSet.SetCampo("xNome_X06=" + transportadora.Nome);

                if (!string.IsNullOrEmpty(transportadora.InscricaoEstadual))
                {
                    NFeDataSet.SetCampo("IE_X07=" + transportadora.InscricaoEstadual.RemoveNonNumericChars());
                }

                if (!string.IsNullOrEmpty(transportadora.Logradouro) && !string.IsNullOrEmpty(transportadora.Numero))
                {
                    NFeDataSet.SetCampo("xEnder_X08=" + transportadora.Logradouro + " " + transportadora.Numero);
                }

                if (transportadora.IdMunicipio > 0)
                {
                    NFeDataSet.SetCampo("xMun_X09=" + transportadora.Municipio.Nome);
                    NFeDataSet.SetCampo("UF_X10=" + transportadora.Municipio.SiglaDoEstado);
                }
            }

            if (!string.IsNullOrEmpty(nota.PlacaDoVeiculo))
            {
                NFeDataSet.SetCampo("placa_X19=" + nota.PlacaDoVeiculo.Replace("-", string.Empty));
            }

            if (!string.IsNullOrEmpty(nota.SiglaDoEstadoDoVeiculo))
            {
                NFeDataSet.SetCampo("UF_X20=" + nota.SiglaDoEstadoDoVeiculo);
            }

            if (!string.IsNullOrEmpty(nota.PlacaDoReboque))
            {
                NFeDataSet.SetCampo("placa_X23=" + nota.PlacaDoReboque.Replace("-", string.Empty));
            }

            if (!string.IsNullOrEmpty(nota.SiglaDoEstadoDoReboque))
            {
                NFeDataSet.SetCampo("UF_X24=" + nota.SiglaDoEstadoDoReboque);
            }
        }

        /// <summary>
        /// Adds one VOL group per volume. Quantity and weights are optional, and the weights keep
        /// three decimals (12.5 gives "12.500"). Volumes must not be null, or the foreach throws.
        /// </summary>
        private void CarregaVolumeDados(NotaFiscalDeSaidaDTO nota)
        {
            foreach (var volume in nota.Volumes)
            {
                NFeDataSet.IncluirParte("VOL");

                if (volume.Quantidade.HasValue)
                {
                    NFeDataSet.SetCampo($"qVol_X27={volume.Quantidade.Value}");
                }

                NFeDataSet.SetCampo("esp_X28=" + volume.Especie);

                if (volume.PesoLiquido.HasValue)
                {
                    NFeDataSet.SetCampo("pesoL_X31=" + volume.PesoLiquido.Value.ToString("0.000").Replace(",", "."));
                }

                if (volume.PesoBruto.HasValue)
                {
                    NFeDataSet.SetCampo("pesoB_X32=" + volume.PesoBruto.Value.ToString("0.000").Replace(",", "."));
                }

                NFeDataSet.SalvarParte("VOL");
            }
        }

        /// <summary>
        /// Billing is skipped when there are no instalments, or when there is one instalment due on
        /// the emission date. Otherwise the invoice total is the instalments plus their retentions,
        /// minus exempted ICMS. For example, 500 + 10 + 500 + 10 − 20 gives 1000.00 for both vOrig
        /// and vLiq, with a zero discount.
        /// </summary>
        private void CarregaFaturaCobrancaDados(NotaFiscalDeSaidaDTO nota)
        {
            if (nota.Duplicatas == null || !nota.Duplicatas.Any())
            {
                return;
            }

            var umaDuplicata = nota.Duplicatas.Count == 1;
            var duplicataAVista = nota.Duplicatas.First().DataVencimento.Date == nota.DataDeEmissao.Date;
            if (umaDuplicata && duplicataAVista)
            {
                return;
            }

            // The exempted ICMS is taken off the instalment sum so the invoice total matches the
            // note.
            var vIcmsDeson = nota.Itens.Sum(i => i.ValorIcmsDesonerado);
            var valorTotal = nota.Duplicatas.Sum(di => di.Valor + di.ValorDasRetencoes) - vIcmsDeson;

            NFeDataSet.SetCampo("nFat_Y03=" + nota.NumeroNotaFiscal);
            NFeDataSet.SetCampo("vOrig_Y04=" + valorTotal.ToString("0.00").Replace(",", "."));
            NFeDataSet.SetCampo($"vDesc_Y05={0d}");
            NFeDataSet.SetCampo("vLiq_Y06=" + valorTotal.ToString("0.00").Replace(",", "."));

            foreach (var duplicata in nota.Duplicatas)
            {
                NFeDataSet.IncluirCobranca();
                // The instalment number goes through ToInt() and is printed with three digits, so
                // 1 becomes "001". The due date is written as a date only.
                NFeDataSet.SetCampo(string.Format("nDup_Y08={0:000}", duplicata.NumeroParcela.ToInt()));
                NFeDataSet.SetCampo($"dVenc_Y09={duplicata.DataVencimento:yyyy-MM-dd}");
                NFeDataSet.SetCampo("vDup_Y10=" + (duplicata.Valor + duplicata.ValorDasRetencoes).ToString("0.00").Replace(",", "."));
                NFeDataSet.SalvarCobranca();
            }
        }

        /// <summary>
        /// Writes a single YA payment group. When pagamentoSeraFeitoComCartao is true, tPag is 14
        /// and the amount is the net value minus exempted ICMS. Otherwise tPag is 90 and the amount
        /// is 0.00.
        /// </summary>
        private void CarregaPagamentoDados(NotaFiscalDeSaidaDTO nota)
        {
            var pagamentoComCartao = pagamentoSeraFeitoComCartao(nota);
            var meioPagamento = pagamentoComCartao ? 14 : 90;
            var valorDoPagamento = pagamentoComCartao ? nota.ValorLiquido - nota.Itens.Sum(i => i.ValorIcmsDesonerado) : 0M;

            NFeDataSet.IncluirParte("YA");
            NFeDataSet.SetCampo($"tPag_YA02={meioPagamento}");
            NFeDataSet.SetCampo("vPag_YA03=" + valorDoPagamento.ToString("0.00").Replace(",", "."));
            NFeDataSet.SalvarParte("YA");
        }

        /// <summary>
        /// Returns false for the Devolucao and Ajuste purposes, and when any item has CFOP 5934 or
        /// 6934. Every other note returns true.
        /// </summary>
        private bool pagamentoSeraFeitoComCartao(NotaFiscalDeSaidaDTO nota)
        {
            if (nota.Finalidade == Constants.VO.FinalidadeDeNFeVO.Devolucao.Codigo)
            {
                return false;
            }

            if (nota.Finalidade == Constants.VO.FinalidadeDeNFeVO.Ajuste.Codigo)
            {
                return false;
            }

            if (nota.Itens.Any(i => i.CfopSaida == 5934 || i.CfopSaida == 6934))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads export details from DetExport.txt as "key=value" lines. A repeated key makes
        /// Dictionary.Add throw ArgumentException. A missing nRE, chNFe or qExport throws
        /// KeyNotFoundException, while nDraw is optional. The ExportInd group is saved before
        /// DetExport, which keeps it nested.
        /// </summary>
        private void CarregaDetalhesDeExportacao()
        {
            if (!Directory.Exists(Context.AppDataFolder) || !File.Exists(Context.AppDataFolder + "\\DetExport.txt"))
            {
                return;
            }

            var linhas = File.ReadAllLines(Context.AppDataFolder + "\\DetExport.txt");
            var split = new[] { '=' };
            var valores = new Dictionary<string, string>();

            foreach (var s in linhas)
            {
                var campo = s.Split(split);
                valores.Add(campo[0], campo[1]);
            }

            NFeDataSet.IncluirParte("DetExport");

            if (valores.ContainsKey("nDraw"))
            {
                var nDraw = valores["nDraw"];
                if (!string.IsNullOrWhiteSpace(nDraw))
                {
                    NFeDataSet.SetCampo("nDraw_I51=" + nDraw);
                }
            }

            NFeDataSet.IncluirParte("ExportInd");
            NFeDataSet.SetCampo("nRE_I53=" + valores["nRE"]);
            NFeDataSet.SetCampo("chNFe_I54=" + valores["chNFe"]);
            NFeDataSet.SetCampo("qExport_I55=" + valores["qExport"]);
            NFeDataSet.SalvarParte("ExportInd");
            NFeDataSet.SalvarParte("DetExport");
        }

        /// <summary>
        /// When the note has agricultural data, it writes either one ZF entry per pesticide
        /// prescription or the transit-guide fields. The pesticide branch is checked first, and the
        /// guide's series is written only when it is not blank.
        /// </summary>
        private void CarregaDadosAgropecuarios(NotaFiscalDeSaidaDTO nota)
        {
            if (nota.DadosAgropecuarios == null)
            {
                return;
            }

            if (nota.DadosAgropecuarios.IsDefensivos)
            {
                foreach (var defensivo in nota.DadosAgropecuarios.Defensivos)
                {
                    NFeDataSet.IncluirParte("ZF");
                    NFeDataSet.SetCampo($"nReceituario_ZF03={defensivo.NumeroDoReceituario}");
                    NFeDataSet.SetCampo("CPFRespTec_ZF03a=" + defensivo.CpfDoResponsavel.RemoveNonNumericChars());
                    NFeDataSet.SalvarParte("ZF");
                }
            }
            else if (nota.DadosAgropecuarios.IsGuiaDeTransito)
            {
                NFeDataSet.SetCampo($"tpGuia_ZF05={Constants.VO.TipoDeGuiaDeTransitoVO.Tipo(nota.DadosAgropecuarios.GuiaDeTransito.Tipo).Codigo}");
                NFeDataSet.SetCampo($"UFGuia_ZF06={nota.DadosAgropecuarios.GuiaDeTransito.UFDeEmissao}");
                if (!string.IsNullOrWhiteSpace(nota.DadosAgropecuarios.GuiaDeTransito.Serie))
                {
                    NFeDataSet.SetCampo($"serieGuia_ZF07={nota.DadosAgropecuarios.GuiaDeTransito.Serie}");
                }
                NFeDataSet.SetCampo($"nGuia_ZF08={nota.DadosAgropecuarios.GuiaDeTransito.Numero}");
            }
        }
    }
}
